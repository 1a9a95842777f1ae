using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;
using Stubs.Devices;
using AppRoot = SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.App;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>
/// J29–J41: the Configuration screen as the app builds it, opened after sign-in against the LMS API
/// stand-in, its device tests against the device stand-in's own classes on free loopback ports.
/// </summary>
[Collection(TestHostCollection.Name)]
public class ConfigurationJobTests
{
    /// <summary>
    /// Starts the host with optional user-settings JSON and app-config overrides, signs in, then
    /// resolves the view model and navigates to it so its editors are loaded. The caller owns the
    /// returned host and disposes it.
    /// </summary>
    private static async Task<(TestHost Host, ConfigurationViewModel Config)> OpenAsync(
        string? userSettingsJson = null, IDictionary<string, string?>? appConfig = null)
    {
        var host = await TestHost.StartAsync(appConfig: appConfig, userSettingsJson: userSettingsJson);
        await host.SignInAsync();
        var config = host.Get<ConfigurationViewModel>();
        await config.OnNavigatedToAsync();
        return (host, config);
    }

    private static T Started<T>(T device) where T : LoopbackTcpServer
    {
        device.Start();
        return device;
    }

    /// <summary>
    /// The newest UI message. Last throws if nothing was shown, so this is only called after a
    /// command that reports.
    /// </summary>
    private static string LastMessage(TestHost host) => host.Ui.Messages.Last().Message;

    /// <summary>
    /// Every recorded request on config/lines that is not a GET, i.e. the PUT, POST and DELETE
    /// calls a save makes. An empty array proves a refused save sent nothing to the API.
    /// </summary>
    private static string[] Writes(TestHost host) =>
        host.Requests.Where(r => r.Contains("config/lines") && !r.StartsWith("GET")).ToArray();

    [Fact]
    public async Task J29_load_lays_the_local_only_settings_over_the_servers_lines_and_reset_drops_edits()
    {
        // The user-settings file carries only local fields (IsEnable, plate recognizer, alignment
        // REST login). The assertion below expects them laid over the line number and name that
        // come from the server's line.
        var (host, config) = await OpenAsync("""
            { "Bridges": [ { "BridgeId": 1, "LineId": "11111111-1111-1111-1111-111111111111", "IsEnable": false,
              "PlateRecognizer": { "Enabled": true, "SnapshotUrl": "http://127.0.0.1:1/cam.jpg" },
              "AlignmentSensor": { "RestApi": { "Username": "svc", "Password": "pw" } } } ] }
            """);
        await using var _ = host;

        var line = Assert.Single(config.BridgeEditors);
        Assert.Same(line, config.SelectedBridgeEditor);
        Assert.Equal(("L1", "Bridge 1", false, true, "http://127.0.0.1:1/cam.jpg", "svc"),
            (line.LineNo, line.BridgeName, line.IsEnable, line.PlateEnabled, line.PlateSnapshotUrl, line.AlignmentRestApiUsername));
        // The lines are fetched for warehouse WH01 only.
        Assert.Contains("GET /api/weighbridge/config/lines?warehouseCode=WH01", host.Requests);

        // Reset reloads from the server, so the unsaved name reverts to "Bridge 1".
        line.BridgeName = "edited";
        await config.ResetCommand.ExecuteAsync(null);
        Assert.Equal("Bridge 1", config.BridgeEditors.Single().BridgeName);

        await host.Server.StopAsync();
        config.BridgeEditors[0].BridgeName = "kept";
        await config.LoadCommand.ExecuteAsync(null);
        Assert.StartsWith("Load error:", LastMessage(host));
        Assert.Equal("kept", config.BridgeEditors.Single().BridgeName);
    }

    [Fact]
    public async Task J30_add_and_remove_a_line_with_the_port_clash_and_bind_address_warnings()
    {
        var (host, config) = await OpenAsync();
        await using var _ = host;

        // A new line gets the next line number and ports one above the defaults shown, e.g. scale
        // 5001 and scanner 6001.
        config.AddBridgeCommand.Execute(null);
        var added = config.SelectedBridgeEditor!;
        Assert.Equal(("L02", "WH01", 5001, 6001, 5011, "OPEN\r\n"),
            (added.LineNo, added.WarehouseCode, added.ScaleTcpPort, added.ScannerPort, added.GateTcpPort, added.GateOpenCommand));

        added.ScaleTcpHost = "127.0.0.1";
        added.ScaleTcpPort = 5000;
        added.ScannerPort = 6000;
        Assert.All(config.BridgeEditors, e => Assert.Equal("Port 5000 is already used by another line", e.ScalePortError));
        Assert.Equal("Port 6000 is already used by line 'Bridge 1'", added.ScannerPortError);
        // Once the scanner is bound to an address that is not this machine's, the test expects a
        // warning and the scanner port clash to clear.
        added.ScannerBindIp = "10.255.255.1";
        Assert.Contains("belongs to another machine", added.ScannerBindIpWarning);
        Assert.Null(added.ScannerPortError);

        // Removing the selected line moves the selection to the one left, and its clash error goes
        // with the removed line.
        config.RemoveBridgeCommand.Execute(null);
        var left = Assert.Single(config.BridgeEditors);
        Assert.Same(left, config.SelectedBridgeEditor);
        Assert.Null(left.ScalePortError);

        // With line 1 removed, a new line is numbered after the highest line left, not by the count.
        config.AddBridgeCommand.Execute(null);
        config.SelectedBridgeEditor = left;
        config.RemoveBridgeCommand.Execute(null);
        config.AddBridgeCommand.Execute(null);
        Assert.Equal([2, 3], config.BridgeEditors.Select(e => e.BridgeId));
    }

    [Fact]
    public async Task J31_general_settings_open_in_their_panel_and_their_edits_follow_through()
    {
        // A configured scale of 137 is expected to load as 140, so the value is rounded rather
        // than kept as given.
        var (host, config) = await OpenAsync(appConfig: new Dictionary<string, string?> { ["AppSettings:UiScalePercent"] = "137" });
        await using var _ = host;
        Assert.Equal(140, config.UiScalePercent);

        config.SelectGeneralSettingsCommand.Execute(null);
        Assert.True(config.IsGeneralSettingsActive && !config.IsBridgeFormVisible);
        // Changing the API base URL in general settings is expected to flow into each line
        // editor's LMS base URL.
        config.ApiBaseUrl = "http://10.1.2.3:5080";
        Assert.Equal("http://10.1.2.3:5080", config.BridgeEditors[0].LmsBaseUrl);
        config.ServesGateOut = false;
        Assert.Equal("Weighment shows the In lanes only.", config.GateAreaSummary);
        config.WeighStageSelection = WeighStageSelection.Manual;
        Assert.StartsWith("The operator picks WB IN or WB OUT", config.WeighStageSelectionSummary);

        // 61 is one above the allowed 2–60 range, so the save is refused and Writes stays empty.
        config.HealthProbeIntervalSeconds = 61;
        await config.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Health probe interval must be between 2 and 60 seconds.", LastMessage(host));
        Assert.Empty(Writes(host));
    }

    [Fact]
    public async Task J32_save_creates_updates_and_deletes_lines_writes_the_file_applies_printing_and_offers_the_restart()
    {
        var (host, config) = await OpenAsync("""{ "Bridges": [ { "BridgeId": 1 } ] }""");
        await using var _ = host;
        var restarts = 0;
        config.RequestRestart = () => restarts++;

        config.BridgeEditors[0].PrintRoutingRules[0].Outputs[0].Copies = 2;
        config.AddBridgeCommand.Execute(null);
        await config.SaveCommand.ExecuteAsync(null);
        // The first save reports that a restart is needed but does not call RequestRestart. It
        // sends one PUT for the existing line's id, then one POST for the new line.
        Assert.Equal(("Settings saved — restart to apply", 0), (LastMessage(host), restarts));
        Assert.Equal(["PUT /api/weighbridge/config/lines/11111111-1111-1111-1111-111111111111", "POST /api/weighbridge/config/lines"], Writes(host));
        Assert.Equal(2, host.Store.Lines.Count);
        var running = host.Get<BridgeManager>().Bridges.Single(b => b.Config.BridgeId == 1).Config;
        Assert.Equal(2, running.PrintRouting.Rules[0].Outputs[0].Copies);

        // The new line's id is read after the save, because the POST is what gives it a value.
        var created = config.BridgeEditors[1].Id!.Value;
        config.SelectedBridgeEditor = config.BridgeEditors[1];
        config.RemoveBridgeCommand.Execute(null);
        // With the confirm prompt answered yes, the second save calls RequestRestart once and
        // deletes the removed line.
        host.Ui.ConfirmAnswer = true;
        await config.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, restarts);
        Assert.Equal($"DELETE /api/weighbridge/config/lines/{created}", Writes(host)[2]);
        Assert.Single(host.Store.Lines);
        // The written settings file holds one bridge, numbered L1, with the API base URL pointing
        // at the test host.
        var saved = JsonNode.Parse(File.ReadAllText(TestHost.UserSettingsPath))!;
        Assert.Equal((1, "L1", host.BaseUrl), (saved["Bridges"]!.AsArray().Count, (string)saved["Bridges"]![0]!["LineNo"]!, (string)saved["ApiSettings"]!["BaseUrl"]!));
    }

    [Fact]
    public async Task J33_gate_test_opens_and_closes_the_gate_and_reports_a_gate_that_is_not_there()
    {
        await using var gate = Started(new GateServer(0));
        var commands = new List<string>();
        gate.CommandReceived += commands.Add;
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        (line.GateTcpPort, line.GateConnectTimeoutMs) = (gate.Port, 500);

        // OPEN succeeds, then CLOSE, so the gate should have seen exactly those two commands.
        await line.TestGateOpenCommand.ExecuteAsync(null);
        Assert.Equal(("Gate acknowledged OPEN.", false), (line.GateTestStatus, line.GateTestFailed));
        await line.TestGateCloseCommand.ExecuteAsync(null);
        Assert.Equal(["OPEN", "CLOSE"], commands);

        // With the gate stopped nothing listens on its port, and the status is expected to name
        // the address it could not reach.
        await gate.StopAsync();
        await line.TestGateOpenCommand.ExecuteAsync(null);
        Assert.True(line.GateTestFailed);
        Assert.StartsWith($"No connection to 127.0.0.1:{gate.Port}", line.GateTestStatus);
    }

    [Fact]
    public async Task J34_device_check_reaches_the_scanner_and_asks_the_lms_for_the_alignment_sensor()
    {
        // The scanner listens and the line, in Client mode, dials it at the bound port.
        await using var scanner = new ScannerPeer(ScannerRole.Listen, 0);
        scanner.Start();
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        line.ScannerMode = ScannerConnectionMode.Client;
        line.ScannerHost = "127.0.0.1";
        line.ScannerPort = scanner.Port;
        line.AlignmentMode = AlignmentSensorMode.RestApi;
        line.AlignmentRestApiBaseUrl = host.BaseUrl;

        await line.CheckDevicesCommand.ExecuteAsync(null);
        Assert.Equal((DeviceHealth.Healthy, $"Scanner reachable at 127.0.0.1:{scanner.Port}."), (line.ScannerCheckHealth, line.ScannerCheckStatus));
        Assert.Equal((DeviceHealth.Healthy, $"{host.BaseUrl}/api/v1/com/stabilitystatus answered: aligned."), (line.SensorCheckHealth, line.SensorCheckStatus));
        Assert.Contains("GET /api/weighbridge/Sensor/get-by-sensor-id/WH01-IN-L01?warehouseCode=WH01", host.Requests);

        // Scale tokens with the REST fallback: the result stands in the scale card, the REST card being hidden.
        line.AlignmentMode = AlignmentSensorMode.SerialTokenOrRestApi;
        // With serial tokens plus the REST fallback, the sensor result is shown in the scale card
        // instead of the sensor card.
        await line.CheckDevicesCommand.ExecuteAsync(null);
        Assert.Equal((true, false), (line.ShowSensorCheckInScaleCard, line.ShowSensorCheckInSensorCard));
    }

    [Fact]
    public async Task J35_listening_after_a_reload_shows_the_running_scanners_traffic_and_applies_its_delimiter()
    {
        // The port is picked up front because in Server mode the line's listener binds it and the
        // dialing scanner must use the same number.
        var port = Loopback.FreePort();
        var (host, config) = await OpenAsync($$"""
            { "Bridges": [ { "BridgeId": 1, "ScannerMode": "Server", "ScannerBindIp": "127.0.0.1", "ScannerPort": {{port}},
              "ScaleTcpHost": "127.0.0.1", "ScaleTcpPort": 1, "GateTcpHost": "127.0.0.1", "GateTcpPort": 2 } ] }
            """);
        await using var _ = host;
        // Starting the bridges opens the line's scanner listener; the reload then picks up that
        // running state.
        await host.Get<BridgeManager>().StartAllAsync();
        await config.LoadCommand.ExecuteAsync(null);
        var line = config.BridgeEditors[0];
        // The delimiter is entered as escaped text: a backslash and n, i.e. LF only, while the
        // scanner will send CR LF.
        line.ScannerDelimiter = "\\n";

        line.ToggleScannerListenCommand.Execute(null);
        Assert.Equal("Listening — scan a barcode now.", line.ScannerTrafficVerdict);
        await using var scanner = new ScannerPeer(ScannerRole.Dial, port);
        scanner.Start();
        // Waits until the dial loop is connected; otherwise ScanAsync would poll for up to
        // ConnectWaitMs and could send nothing.
        await Loopback.Until(() => scanner.IsConnected, "the scanner to dial in");
        // ScanAsync writes "EP-IN-001" plus the default CR LF, so the traffic below shows it with
        // the control characters escaped.
        await scanner.ScanAsync("EP-IN-001");
        await Loopback.Until(() => line.CanApplySuggestedDelimiter, "a suggested delimiter");
        // The traffic ends in CR LF rather than the configured LF, so the screen suggests "\r\n"
        // as the delimiter.
        Assert.Equal(("EP-IN-001\\r\\n", "\\r\\n"), (line.ScannerTraffic, line.SuggestedDelimiter));

        // Applying the suggestion replaces the delimiter; the second toggle stops listening.
        line.ApplySuggestedDelimiterCommand.Execute(null);
        line.ToggleScannerListenCommand.Execute(null);
        Assert.Equal(("\\r\\n", false), (line.ScannerDelimiter, line.IsListeningToScanner));
    }

    [Fact]
    public async Task J36_plate_test_capture_shows_the_cameras_snapshot()
    {
        await using var camera = Started(new CameraServer(0));
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        line.PlateSnapshotUrl = $"http://127.0.0.1:{camera.Port}/snapshot.jpg";

        await line.TestPlateCaptureCommand.ExecuteAsync(null);
        Assert.Equal(CameraServer.BlankJpeg, line.PlateTestImage);
        Assert.StartsWith("OK 200", line.PlateTestStatus);
    }

    [Fact]
    public async Task J37_stability_start_callback_status_and_stop_reach_wbms_and_the_lms_sensor_hub()
    {
        // Log is set before Start so the server's own log lines from every request are collected.
        await using var wbms = new WbmsServer(0);
        var said = new List<string>();
        wbms.Log = said.Add;
        wbms.Start();
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        line.AlignmentWbmsBaseUrl = $"http://127.0.0.1:{wbms.Port}";

        await line.TestStabilityStartCommand.ExecuteAsync(null);
        Assert.Equal((DeviceHealth.Healthy, "WBMS accepted the start (200)."), (line.StabilityCheckHealth, line.StabilityCheckStatus));
        // Matches WbmsServer's log for a first start of WH01-IN-L01, which has no "(already
        // running)" suffix because the sensor was added to the running set.
        Assert.Contains("wbms: sensor WH01-IN-L01 STARTED", said);

        // The callback test is expected to post the start and then the stop of a weighing to the
        // LMS, in that order.
        await line.TestCallbackCommand.ExecuteAsync(null);
        Assert.Equal(DeviceHealth.Healthy, line.StabilityCheckHealth);
        Assert.Equal(["POST /api/weighbridge/com/startTimbangWB", "POST /api/weighbridge/com/stopTimbangWB"],
            host.Requests.Where(r => r.Contains("TimbangWB")));

        await line.TestStabilityStatusCommand.ExecuteAsync(null);
        // A regular expression, with the dot and parenthesis escaped, because the status ends with
        // a start time that varies.
        Assert.Matches(@"answered: aligned\. NEXFLOW holds 'WH01-IN-L01' as stable \(last started ", line.StabilityCheckStatus);
        await line.TestStopLmsCommand.ExecuteAsync(null);
        Assert.StartsWith("NEXFLOW closed the session for 'WH01-IN-L01'.", line.StabilityCheckStatus);
    }

    [AvaloniaFact]
    public async Task J38_adding_renaming_and_removing_printers_on_screen_keeps_the_routed_printers_and_the_id_pool_in_step()
    {
        var (host, config) = await OpenAsync();
        await using var _ = host;
        // Runs on Avalonia's headless UI thread. The real view is shown over the view model so its
        // bindings are live, and each RunJobs flushes the dispatcher after a change.
        var window = new Window { Width = 1600, Height = 1000, Content = new ConfigurationView { DataContext = config } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var line = config.BridgeEditors[0];
        // A routing output that already prints to FILE-01; it must keep that choice through the
        // renames and removals below.
        var routed = line.PrintRoutingRules[0].Outputs[0];

        line.AddPrinterCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // The added printer is expected to default to PRN-02, an ESC/POS network printer on 9100,
        // sharing the line's tester.
        var added = line.Printers[1];
        Assert.Equal(("PRN-02", PrinterType.EscPosThermal, PrinterConnection.Network, 9100), (added.PrinterId, added.Type, added.Connection, added.Port));
        Assert.Same(line.PrinterTester, added.Tester);
        // Renaming the new printer is expected to update the routed output's options while leaving
        // its selected id alone.
        added.PrinterId = "NET-01";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["FILE-01", "NET-01"], routed.PrinterIdOptions);
        Assert.Equal("FILE-01", routed.PrinterId);

        // Removing the printer drops its id from the pool and leaves FILE-01 selected.
        line.RemovePrinterCommand.Execute(added);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["FILE-01"], line.PrinterIdOptions);
        Assert.Equal("FILE-01", routed.PrinterId);
        window.Close();
    }

    [Fact]
    public async Task J39_printer_test_connects_and_prints_the_sample_slip_through_the_printer_factory()
    {
        // Printer sink on a free port; it writes what it receives under a folder in the test
        // config home.
        await using var sink = Started(new PrinterSink(0, Path.Combine(TestHost.ConfigHome, "sink")));
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var printer = config.BridgeEditors[0].Printers[0];
        printer.Port = sink.Port;

        // The connection test and the sample print both go to the sink, and the UI recorder should
        // see one weigh slip for FILE-01.
        await printer.TestConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith($"Connected to 127.0.0.1:{sink.Port} in ", printer.TestStatus);
        await printer.PrintSampleCommand.ExecuteAsync(null);
        Assert.Equal(("Sample weigh slip sent to 'FILE-01' — check the paper.", false), (printer.TestStatus, printer.TestFailed));
        Assert.Equal(("FILE-01", PrintDocType.WeighSlip), host.Ui.Printed.Select(p => (p.PrinterId, p.DocType)).Single());

        // 70000 is above 65535, so the test expects a range message and a failed flag.
        printer.Port = 70000;
        await printer.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(("Port 70000 is out of range (1–65535).", true), (printer.TestStatus, printer.TestFailed));
    }

    [Fact]
    public async Task J40_routing_rules_and_print_jobs_are_added_and_removed_and_a_duplicate_blocks_save()
    {
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];

        // A new rule is expected to default to WeighingService × WbOut.
        line.AddPrintRoutingRuleCommand.Execute(null);
        var rule = line.PrintRoutingRules[^1];
        Assert.Equal((PrintTransactionFlow.WeighingService, PrintStage.WbOut), (rule.TransactionFlow, rule.Stage));
        rule.AddOutputCommand.Execute(null);
        // The output shares the line's own options list instance, not a copy.
        Assert.Same(line.PrinterIdOptions, rule.Outputs.Single().PrinterIdOptions);
        rule.RemoveOutputCommand.Execute(rule.Outputs[0]);
        Assert.Empty(rule.Outputs);

        // Moving the rule to WbIn makes it repeat an existing pair. Only the new rule is flagged,
        // and rule 4 is not, since the first rule of a pair is the one that prints.
        rule.Stage = PrintStage.WbIn;
        Assert.True(rule.IsDuplicate && !line.PrintRoutingRules[4].IsDuplicate);
        Assert.Equal("WeighingService × WbIn is configured more than once. Only the first rule will print.", line.PrintRoutingWarning);
        // The save is refused with the warning, prefixed by the line name, and sends nothing.
        await config.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Bridge 1: " + line.PrintRoutingWarning, LastMessage(host));
        Assert.Empty(Writes(host));

        line.RemovePrintRoutingRuleCommand.Execute(rule);
        Assert.False(line.HasPrintRoutingWarning);
    }

    [Fact]
    public async Task J41_test_print_sends_the_rules_document_to_its_printer_and_names_an_unknown_printer()
    {
        await using var sink = Started(new PrinterSink(0, Path.Combine(TestHost.ConfigHome, "sink")));
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        line.Printers[0].Port = sink.Port;
        var output = line.PrintRoutingRules[1].Outputs[0];
        output.DocType = PrintDocType.Charge;

        await output.TestPrintCommand.ExecuteAsync(null);
        Assert.Equal("Sample charge receipt sent to 'FILE-01' — check the paper.", output.TestStatus);
        Assert.Equal(("FILE-01", PrintDocType.Charge), host.Ui.Printed.Select(p => (p.PrinterId, p.DocType)).Single());

        output.PrinterId = "NOPE";
        await output.TestPrintCommand.ExecuteAsync(null);
        Assert.Equal(("No printer 'NOPE' is defined on this line. Add it under Printers first.", true), (output.TestStatus, output.TestFailed));
    }

    [Fact]
    public async Task Save_refuses_bad_ports_line_numbers_and_clashing_endpoints_and_sends_nothing()
    {
        var (host, config) = await OpenAsync();
        await using var _ = host;
        (Action<BridgeEditorViewModel> Edit, string Refusal)[] cases =
        [
            (e => e.ScaleTcpPort = 0, "Bridge 2: Scale TCP port must be 1–65535"),
            (e => e.GateTcpPort = 65536, "Bridge 2: Gate TCP port must be 1–65535"),
            (e => e.ScannerPort = 0, "Bridge 2: Scanner port must be 1–65535"),
            (e => e.LineNo = " ", "Bridge 2: Line No is required"),
            (e => (e.ScaleTcpHost, e.ScaleTcpPort) = ("127.0.0.1", 5000), "Scale 127.0.0.1:5000 is already used by line 'Bridge 1'. Change the host/port before saving."),
            (e => (e.GateTcpHost, e.GateTcpPort) = ("127.0.0.1", 5001), "Gate 127.0.0.1:5001 is already used by line 'Bridge 1'. Change the host/port before saving."),
            (e => e.ScannerPort = 6000, "Bridge 1: Port 6000 is already used by line 'Bridge 2'. Change the port before saving."),
            (e => e.ScannerPort = 5001, "Bridge 2: Port 5001 is already the gate of line 'Bridge 1' on this PC. Change the port before saving."),
        ];
        foreach (var (edit, refusal) in cases)
        {
            await config.ResetCommand.ExecuteAsync(null);
            config.AddBridgeCommand.Execute(null);
            edit(config.BridgeEditors[1]);
            await config.SaveCommand.ExecuteAsync(null);
            Assert.Equal(refusal, LastMessage(host));
        }
        // Across all eight refused saves, no write reached the API.
        Assert.Empty(Writes(host));
    }

    [Fact]
    public async Task Loaded_duplicate_routing_rules_are_flagged_at_once_and_clear_when_one_moves()
    {
        // The store is edited before sign-in, so rule 3's changed GateArea is in the data the
        // screen loads and makes that rule a duplicate.
        await using var host = await TestHost.StartAsync();
        var rules = host.Store.Lines[0]["PrintRouting"]!["Rules"]!;
        rules[3]!["GateArea"] = "In";
        await host.SignInAsync();
        var config = host.Get<ConfigurationViewModel>();
        await config.OnNavigatedToAsync();
        var line = config.BridgeEditors[0];

        Assert.Equal([false, false, false, true, false], line.PrintRoutingRules.Select(r => r.IsDuplicate));
        Assert.True(line.HasPrintRoutingDuplicates);
        // Moving rule 3 to WbOut leaves no duplicate and no warning.
        line.PrintRoutingRules[3].Stage = PrintStage.WbOut;
        Assert.False(line.HasPrintRoutingDuplicates || line.HasPrintRoutingWarning);

        // Five rules are loaded, and only one more combination is free. Of these five adds, the
        // first gives six rules; the later ones add nothing and set the "every combination"
        // warning.
        foreach (var _ in Enumerable.Range(0, 4)) line.AddPrintRoutingRuleCommand.Execute(null);
        line.AddPrintRoutingRuleCommand.Execute(null);
        Assert.Equal(6, line.PrintRoutingRules.Count);
        Assert.Equal("Every Transaction Flow and Stage combination already has a rule.", line.PrintRoutingWarning);
    }

    [Fact]
    public async Task Saved_settings_file_is_what_the_next_start_reads_and_its_local_only_parts_outlive_a_reload()
    {
        var (host, config) = await OpenAsync();
        await using var _ = host;
        var line = config.BridgeEditors[0];
        (line.IsEnable, line.PlateEnabled, line.PlateSnapshotUrl, line.AlignmentRestApiPassword) = (false, true, "http://cam/x.jpg", "pw");
        (line.Printers[0].LeftMarginMm, line.Printers[0].FontFamily) = (7, "DejaVu Sans");
        (config.CompanyName, config.UiScalePercent, config.ServesGateOut) = ("PT Uji", 130, false);
        await config.SaveCommand.ExecuteAsync(null);

        // BuildConfiguration reads the settings as the next start would. The service provider
        // built from it must yield the same BridgeConfig list the editors produce, strictly.
        var next = AppRoot.BuildConfiguration();
        Assert.Equal(("PT Uji", "130", "False", host.BaseUrl), (next["AppSettings:CompanyName"], next["AppSettings:UiScalePercent"],
            next["AppSettings:ServesGateOut"], next["ApiSettings:BaseUrl"]));
        await using var startup = new ServiceCollection().AddLogging().AddWeighbridgeCore(next).BuildServiceProvider();
        Assert.Equivalent(config.BridgeEditors.Select(e => e.ToConfig()), startup.GetRequiredService<IReadOnlyList<BridgeConfig>>(), strict: true);

        // Reloading from the API keeps the local-only values, since they come from the saved file
        // and not from the server.
        await config.LoadCommand.ExecuteAsync(null);
        line = config.BridgeEditors[0];
        Assert.Equal((false, true, "http://cam/x.jpg", "pw", 7, "DejaVu Sans"), (line.IsEnable, line.PlateEnabled, line.PlateSnapshotUrl,
            line.AlignmentRestApiPassword, line.Printers[0].LeftMarginMm, line.Printers[0].FontFamily));
    }
}
