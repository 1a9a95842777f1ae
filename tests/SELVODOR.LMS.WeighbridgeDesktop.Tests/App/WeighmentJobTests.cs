/*
 * The Yard fixture starts a test host with the stage-selection and layout settings it is given,
 * then starts loopback scale, gate, camera and scanner peers and builds the first lane's
 * BridgeConfig on their ports. It adds that config, plus an optional second lane, to the host's
 * bridge list before sign-in and StartAllAsync run, then waits until the first lane's devices
 * report online. Each test drives the first lane's view-model commands through LoadAsync and
 * WeighAsync, or calls them directly. It then checks the outcome through the host's store,
 * recorded UI messages and prints, the request log and the gate commands the gate peer received.
 */
using System.Collections.Concurrent;
using System.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;
using Stubs.Devices;
using static SELVODOR.LMS.WeighbridgeDesktop.Tests.Services.Loopback;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>
/// A signed-in Weighment screen as the app builds it (BridgeTabsViewModel, one WeighmentViewModel per
/// bridge), its first lane on the device stand-in's scale, gate, scanner and camera, and the LMS
/// API stand-in in-process. A second lane, when asked for, has no devices behind it.
/// </summary>
internal sealed class Yard : IAsyncDisposable
{
    /// <summary>
    /// Set only by the object initializer in StartAsync, so it is null until StartAsync has awaited
    /// the host.
    /// </summary>
    public TestHost Host { get; private init; } = null!;
    /// <summary>
    /// Port 0 lets the OS choose a port, which Bridge later reads from Scale.Port; the parser
    /// profile string matches the ScaleParserProfileId that Bridge writes into the lane.
    /// </summary>
    public ScaleServer Scale { get; } = new(0, "toledo") { IntervalMs = 50 };
    public GateServer Gate { get; } = new(0);
    public CameraServer Camera { get; } = new(0);
    /// <summary>
    /// The scanner peer binds its port itself, so it is handed a port that FreePort found free
    /// rather than 0.
    /// </summary>
    public ScannerPeer Scanner { get; } = new(ScannerRole.Dial, FreePort());
    /// <summary>
    /// Filled by the gate peer's CommandReceived event; a concurrent queue lets the peer enqueue
    /// while a test reads or asserts on it.
    /// </summary>
    public ConcurrentQueue<string> GateCommands { get; } = new();
    public BridgeTabsViewModel Tabs { get; private set; } = null!;
    /// <summary>
    /// Always the first lane; tests that ask for a second lane reach it only through Tabs.Bridges.
    /// </summary>
    public WeighmentViewModel Lane => Tabs.Bridges[0];

    public static async Task<Yard> StartAsync(GateArea area = GateArea.In, Action<BridgeConfig>? configure = null,
        GateArea? secondLane = null, string stageSelection = "Auto", string layout = "Tabs")
    {
        var yard = new Yard
        {
            Host = await TestHost.StartAsync(appConfig: new Dictionary<string, string?>
            {
                ["AppSettings:WeighStageSelection"] = stageSelection, ["AppSettings:BridgeLayout"] = layout,
            }),
        };
        // Subscribed before the gate peer starts, so no command sent after start can slip past the
        // queue.
        yard.Gate.CommandReceived += yard.GateCommands.Enqueue;
        yard.Scale.Start(); yard.Gate.Start(); yard.Camera.Start(); yard.Scanner.Start();
        // The peers' ports are read after Start, so the lane config points at the ports they
        // actually listen on.
        var lane = Bridge(1, area, yard.Scale.Port, yard.Gate.Port, yard.Scanner.Port);
        lane.PlateRecognizer.SnapshotUrl = $"http://127.0.0.1:{yard.Camera.Port}/snapshot.jpg";
        // One printer, P1, takes every document. An inbound WB IN prints a weigh slip only. An
        // outbound WB OUT prints slip, delivery note and loyalty QR, the order J7 asserts.
        lane.Printers = [new() { PrinterId = "P1" }];
        lane.PrintRouting.Rules =
        [
            new() { TransactionFlow = PrintTransactionFlow.Inbound, Stage = PrintStage.WbIn, Outputs = [new() { DocType = PrintDocType.WeighSlip, PrinterId = "P1" }] },
            new() { TransactionFlow = PrintTransactionFlow.Outbound, Stage = PrintStage.WbOut, Outputs =
            [
                new() { DocType = PrintDocType.WeighSlip, PrinterId = "P1" }, new() { DocType = PrintDocType.DeliveryNote, PrinterId = "P1" },
                new() { DocType = PrintDocType.LoyaltyQr, PrinterId = "P1" },
            ] },
        ];
        // Runs after the defaults so a test can override them, e.g. J12 appends a Charge output to
        // Rules[0] and J10 enables the plate recognizer.
        configure?.Invoke(lane);
        // Get returns the host's registered list, so adding to it changes the configuration the
        // bridge manager will start from.
        var bridges = yard.Host.Get<List<BridgeConfig>>();
        bridges.Add(lane);
        // The second lane gets fresh free ports with nothing listening behind them, so its devices
        // stay offline; the wait below checks only the first lane.
        if (secondLane is { } other) bridges.Add(Bridge(2, other, FreePort(), FreePort(), FreePort()));
        await yard.Host.SignInAsync();
        yard.Tabs = yard.Host.Get<BridgeTabsViewModel>();
        await yard.Host.Get<BridgeManager>().StartAllAsync();
        // Ten seconds rather than Until's 5000 ms default, since the scale, gate and scanner
        // connections must all come up first.
        await Until(() => yard.Lane.IsScaleOnline && yard.Lane.IsGateOnline && yard.Scanner.IsConnected, "the lane's devices", 10000);
        return yard;
    }

    /// <summary>
    /// Alignment sensing is off by default; J11 switches it to SerialToken through configure.
    /// </summary>
    private static BridgeConfig Bridge(int id, GateArea area, int scale, int gate, int scanner) => new()
    {
        BridgeId = id, BridgeName = $"Bridge {id}", WarehouseCode = "WH01", LineNo = $"L{id}", LineId = Guid.NewGuid(), GateArea = area,
        ScaleTcpHost = "127.0.0.1", ScaleTcpPort = scale, ScaleParserProfileId = "toledo", GateTcpHost = "127.0.0.1", GateTcpPort = gate,
        ScannerBindIp = "127.0.0.1", ScannerPort = scanner, AlignmentSensor = new() { Mode = AlignmentSensorMode.None },
    };

    /// <summary>Types or scans a pass and waits, as the operator does, until the form and its pickers are filled.</summary>
    public async Task LoadAsync(string code, decimal weightKg, bool scan = false)
    {
        // Set before loading so the LiveWeightKg == weightKg condition below can become true.
        Scale.Weight = weightKg;
        // A scan goes through the scanner peer; otherwise the code is typed into EntryPassCode and
        // LoadPlanCommand is run, as an operator would.
        if (scan) await Scanner.ScanAsync(code);
        else
        {
            Lane.EntryPassCode = code;
            await Lane.LoadPlanCommand.ExecuteAsync(null);
        }
        // Waits for the plan, the item details and a storage pick, and for a stable live reading
        // equal to weightKg, so a capture right after sees the intended weight.
        await Until(() => Lane.HasActivePlan && !Lane.IsLoading && !Lane.IsLoadingDetails && Lane.RefDocItems.Count > 0
                          && Lane.SelectedStorage is not null && Lane.LiveWeightKg == weightKg && Lane.ScaleStable, $"{code} to load");
    }

    /// <summary>Captures the scale and submits; the printing that follows runs on its own.</summary>
    public async Task WeighAsync()
    {
        // Capture must come before submit, since submit records the captured weight.
        await Lane.CaptureWeightCommand.ExecuteAsync(null);
        await Lane.SubmitCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Last matching record for the pass code; Last throws if none exists.
    /// </summary>
    public LmsServer.Weighing WeighingOf(string pass) => Host.Store.Weighings.Last(w => w.PassCode == pass);
    /// <summary>
    /// Substring match against every message the UI recorder has collected.
    /// </summary>
    public bool Said(string text) => Host.Ui.Messages.Any(m => m.Message.Contains(text));
    /// <summary>
    /// Document types in the order the UI recorder received the prints.
    /// </summary>
    public PrintDocType[] Printed => Host.Ui.Printed.Select(p => p.DocType).ToArray();
    /// <summary>
    /// Counts exact matches of a "METHOD path" string in the host's request log.
    /// </summary>
    public int Requests(string route) => Host.Requests.Count(r => r == route);

    public async ValueTask DisposeAsync()
    {
        // The host is disposed before the device peers it connects to.
        await Host.DisposeAsync();
        await Scanner.DisposeAsync(); await Scale.DisposeAsync(); await Gate.DisposeAsync(); await Camera.DisposeAsync();
    }
}

/// <summary>J5–J13: the Weighment screen's jobs, as an operator runs them on a lane.</summary>
[Collection(TestHostCollection.Name)]
public class WeighmentJobTests
{
    private static SupervisorApprovalResult Approved() => new() { IsApproved = true, SupervisorUser = "Shift Supervisor" };

    [Fact]
    public async Task J5_lanes_show_as_columns_or_tabs_and_a_tab_picks_its_lane()
    {
        // Two lanes in Columns layout: with a 1000-wide viewport each lane is 500 wide, the
        // viewport split across two lanes.
        await using var yard = await Yard.StartAsync(secondLane: GateArea.Out, layout: "Columns");
        var tabs = yard.Tabs;

        Assert.Equal(["Bridge 1", "Bridge 2"], tabs.Bridges.Select(b => b.BridgeName));
        Assert.All(tabs.Bridges, b => Assert.True(b.IsColumnsLayout));
        tabs.ViewportWidth = 1000;
        Assert.Equal(500, tabs.LaneWidth);

        // Switching to tabs selects the first lane; after picking the second, toggling returns the
        // layout to Columns.
        tabs.SwitchToTabsCommand.Execute(null);
        Assert.All(tabs.Bridges, b => Assert.False(b.IsColumnsLayout));
        Assert.Same(tabs.Bridges[0], tabs.SelectedBridge);
        tabs.SelectedBridge = tabs.Bridges[1];
        tabs.ToggleLayoutCommand.Execute(null);
        Assert.Equal(BridgeLayout.Columns, tabs.Layout);
    }

    [Fact]
    public async Task J6_a_scanned_pass_is_weighed_in_its_slip_printed_and_the_gate_opened()
    {
        await using var yard = await Yard.StartAsync();
        await yard.LoadAsync("EP-IN-001", 25000, scan: true);
        // Truck number and stage come from the host's LMS data for this pass.
        Assert.Equal(("B 1234 XY", "WB IN"), (yard.Lane.TruckContainerNo, yard.Lane.WeighStageLabel));

        await yard.WeighAsync();

        var weighing = yard.WeighingOf("EP-IN-001");
        Assert.Equal(25000, weighing.Bruto);
        Assert.True(yard.Said("WB IN recorded successfully") && yard.Said(weighing.Number));
        Assert.Contains("OPEN", yard.GateCommands);
        // Printing runs on its own after submit, so the test waits for the slip before reading it.
        await Until(() => yard.Host.Ui.Printed.Any(), "the in-slip");
        var slip = Assert.Single(yard.Host.Ui.Printed).Slip;
        Assert.Equal((weighing.Number, PrintStage.WbIn, 25000m), (slip.WeighingNumber, slip.Stage, slip.GrossWeightKg));
        Assert.False(yard.Lane.HasActivePlan);
    }

    [Fact]
    public async Task J7_the_second_weigh_asks_the_supervisor_past_the_allocation_then_prints_the_slips_and_opens_the_gate()
    {
        await using var yard = await Yard.StartAsync(GateArea.Out);
        var asked = 0;
        // Counts prompts; the approval below is asked exactly once for the allocation.
        yard.Host.Ui.SupervisorApproval = () => { asked++; return Approved(); };
        yard.Host.Ui.ConfirmAnswer = true;
        await yard.LoadAsync("EP-OUT-OPEN", 38000, scan: true);
        Assert.Equal((14200m, "WB OUT"), (yard.Lane.EmptyWeightKg, yard.Lane.WeighStageLabel));

        await yard.WeighAsync();

        var weighing = yard.WeighingOf("EP-OUT-OPEN");
        // Netto 23800 is the 38000 full weight less the 14200 empty weight loaded with the plan.
        Assert.Equal(("COMPLETED", 23800m), (weighing.Status, weighing.Netto));
        Assert.Equal(1, asked);
        Assert.True(yard.Said("Submit WB OUT for") && yard.Said("Weighing completed successfully"));
        Assert.Contains("OPEN", yard.GateCommands);
        // The loyalty QR hand-off is the last step, so once its request is seen all three
        // documents have printed.
        await Until(() => yard.Requests("POST /api/weighbridge/tada/send") == 1, "the loyalty QR hand-off");
        Assert.Equal([PrintDocType.WeighSlip, PrintDocType.DeliveryNote, PrintDocType.LoyaltyQr], yard.Printed);
        Assert.True(yard.Said("Print the Delivery Note (Surat Jalan)"));
    }

    [Fact]
    public async Task J8_a_temporary_hold_keeps_the_gate_shut_and_once_allowed_out_completes_on_its_held_weight()
    {
        await using var yard = await Yard.StartAsync(GateArea.Out);
        yard.Host.Ui.SupervisorApproval = Approved;
        yard.Host.Ui.ConfirmAnswer = true;
        await yard.LoadAsync("EP-OUT-OPEN", 38000);
        (yard.Lane.IsProRate, yard.Lane.IsTemporary) = (true, true);
        await yard.WeighAsync();

        var weighing = yard.WeighingOf("EP-OUT-OPEN");
        // A pro-rated temporary weigh stays OPEN with its 38000 kept as HeldWeight, and no gate
        // command is sent.
        Assert.Equal(("OPEN", 38000m), (weighing.Status, weighing.HeldWeight));
        Assert.True(yard.Said("TEMPORARY (on hold)"));
        Assert.Empty(yard.GateCommands);

        // Sets the flag straight on the stored record, the same object later asserted on.
        weighing.IsAllowOut = true; // the back office's Allow Out
        // The scale now reads 41000, yet FullWeightKg shows the held 38000, so netto is again
        // 23800.
        await yard.LoadAsync("EP-OUT-OPEN", 41000);
        Assert.Equal(38000, yard.Lane.FullWeightKg);
        await yard.WeighAsync();

        Assert.True(yard.Said("this truck is submitted on its Temporary weight"));
        Assert.Equal(("COMPLETED", 23800m), (weighing.Status, weighing.Netto));
        Assert.Contains("OPEN", yard.GateCommands);
        await Until(() => yard.Printed.Contains(PrintDocType.WeighSlip), "the out-slip");
    }

    [Fact]
    public async Task J9_a_gate_pass_opens_without_weighing_and_a_pass_due_elsewhere_is_sent_to_its_gate()
    {
        await using var yard = await Yard.StartAsync(secondLane: GateArea.Out);

        yard.Lane.EntryPassCode = "EP-GATE";
        await yard.Lane.LoadPlanCommand.ExecuteAsync(null);
        Assert.Equal("Gate opened — EP-GATE is passing through, nothing to weigh here", yard.Lane.StatusMessage);
        // Exactly one gate-pass request and one OPEN command, with no weighing made.
        Assert.Equal(1, yard.Requests("POST /api/weighbridge/weigh-out/gate-pass"));
        Assert.Equal(["OPEN"], yard.GateCommands);

        yard.Lane.EntryPassCode = "EP-OUT-OPEN";
        await yard.Lane.LoadPlanCommand.ExecuteAsync(null);
        Assert.True(yard.Said("so its next weighing is WB OUT"));
        Assert.Equal("EP-OUT-OPEN sent to the Out gate for its WB OUT", yard.Lane.StatusMessage);
        Assert.False(yard.Lane.HasActivePlan);
        // The pass sent to the other gate adds no gate command, leaving only the first OPEN.
        Assert.Single(yard.GateCommands);
    }

    [Fact]
    public async Task J10_a_plate_the_camera_cannot_confirm_is_let_through_by_a_supervisor_once_the_reads_are_spent()
    {
        // MaxRetry 2: the first two reads fail and show (2/2) without any prompt; the third read
        // calls the bypass.
        await using var yard = await Yard.StartAsync(configure: b => (b.PlateRecognizer.Enabled, b.PlateRecognizer.MaxRetry) = (true, 2));
        // The snapshot bytes are set so a read yields a plate the lane rejects, as the next
        // assertions check.
        yard.Camera.Jpeg = [0xFF, 0xD8, .. Encoding.ASCII.GetBytes("B 9999 ZZ")];
        var overrides = 0;
        yard.Host.Ui.PlateBypass = () => { overrides++; return new() { Outcome = PlateBypassOutcome.SupervisorOverride, SupervisorUser = "Shift Supervisor" }; };
        await yard.LoadAsync("EP-IN-001", 25000);

        await yard.Lane.ReadPlateCommand.ExecuteAsync(null);
        Assert.True(yard.Lane.PlateIsNotValid);
        Assert.Contains("B 9999 ZZ", yard.Lane.RecognizedPlate);
        await yard.Lane.ReadPlateCommand.ExecuteAsync(null);
        Assert.EndsWith("(2/2)", yard.Lane.PlateStatus);
        Assert.Equal(0, overrides);

        await yard.Lane.ReadPlateCommand.ExecuteAsync(null);
        Assert.Equal((1, "Gate bypassed by supervisor: Shift Supervisor"), (overrides, yard.Lane.PlateStatus));
        await yard.WeighAsync();
        Assert.Equal(25000, yard.WeighingOf("EP-IN-001").Bruto);
    }

    [Fact]
    public async Task J11_the_scale_tokens_say_whether_the_truck_is_centred_and_capture_waits_for_it()
    {
        // The not-aligned token holds the aligned one: its line still reads not centred.
        await using var yard = await Yard.StartAsync(configure: b => (b.AlignmentSensor, b.ScaleAlignOkToken, b.ScaleAlignNotOkToken) =
            (new() { Mode = AlignmentSensorMode.SerialToken }, "ALIGNED", "NOT ALIGNED"));
        await yard.LoadAsync("EP-IN-001", 25000);
        // Each token is sent as its own line on the scale's stream, between weight readings.
        yard.Scale.SendLine("ALIGNED");
        await Until(() => yard.Lane.ShowCentered, "centred");
        yard.Scale.SendLine("NOT ALIGNED");
        await Until(() => yard.Lane.ShowNotCentered, "not centred");

        await yard.Lane.CaptureWeightCommand.ExecuteAsync(null);
        Assert.True(yard.Said("Truck not centered on platform"));
        // A capture refused for alignment leaves FullWeightKg at 0.
        Assert.Equal(0, yard.Lane.FullWeightKg);

        yard.Scale.SendLine("ALIGNED");
        await Until(() => yard.Lane.ShowCentered, "centred");
        await yard.Lane.CaptureWeightCommand.ExecuteAsync(null);
        Assert.Equal(25000, yard.Lane.FullWeightKg);
    }

    [Fact]
    public async Task J12_the_charge_receipt_prints_with_the_slip_carrying_the_weighings_charges()
    {
        // The extra Charge output on the inbound rule means two prints, the slip and the receipt.
        await using var yard = await Yard.StartAsync(configure: b => b.PrintRouting.Rules[0].Outputs.Add(new() { DocType = PrintDocType.Charge, PrinterId = "P1" }));
        await yard.LoadAsync("EP-IN-001", 25000);
        await yard.WeighAsync();

        await Until(() => yard.Host.Ui.Printed.Count == 2, "the slip and the receipt");
        var receipt = yard.Host.Ui.Printed.Single(p => p.DocType == PrintDocType.Charge).Slip;
        // The weigh charge here equals the 25000 kg gross weight.
        Assert.Equal(25000, receipt.Charge!.WeighCharge);
        Assert.Equal(receipt.Charge.WeighCharge + receipt.Charge.OvertimeCharge + receipt.Charge.LoadingCharge, receipt.Charge.TotalCharge);
        // The label is left-aligned in 18 columns before the colon, as the 60-column text layout
        // renders it.
        Assert.Contains($"{"Total Biaya",-18}: {receipt.Charge.TotalChargeDisplay}",
            EscPosBuilder.BuildText(receipt, PrintDocType.Charge, 60, PrintTextSize.Normal));
    }

    [Fact]
    public async Task J13_clear_empties_the_form_and_disarms_capture()
    {
        await using var yard = await Yard.StartAsync();
        await yard.LoadAsync("EP-IN-001", 25000);
        // Capture is done first, so Clear has a weight and a loaded pass to undo.
        await yard.Lane.CaptureWeightCommand.ExecuteAsync(null);

        yard.Lane.ClearFieldCommand.Execute(null);

        Assert.Equal(("", "", 0m), (yard.Lane.EntryPassCode, yard.Lane.TruckContainerNo, yard.Lane.FullWeightKg));
        Assert.Empty(yard.Lane.RefDocItems);
        // With no pass loaded, capture cannot run and submit only reports that no entry pass is
        // loaded.
        Assert.False(yard.Lane.CaptureWeightCommand.CanExecute(null));
        await yard.Lane.SubmitCommand.ExecuteAsync(null);
        Assert.True(yard.Said("No entry pass loaded"));
    }
}
