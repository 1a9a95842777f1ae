using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>
/// One weighbridge, its printers and its stability scale — the object the
/// Configuration screen edits and every other screen reads.
/// </summary>
public sealed partial class BridgeEditorViewModel : ObservableObject
{
    /// <summary>
    /// Does NEXFLOW end of the callback exist and accept starting and stopping this
    /// sensor — the thing WBMS will be calling once it is pointed at this machine.
    /// The customer side of the pair is settled and is never poked here.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestStability))]
    private async Task TestCallbackAsync(CancellationToken ct)
    {
        // An empty id means neither a Sensor ID nor a Warehouse and Line No could give one, so
        // nothing is sent. This check comes before the Api check, so the missing id is what gets
        // reported when both are missing.
        var sensor = ResolvedSensorId;
        if (sensor.Length == 0)
        {
            SetStabilityCheck(DeviceHealth.Problem, "Give this line a Warehouse and Line No, or a Sensor ID, before testing the callback.");
            return;
        }
        if (Api is null)
        {
            SetStabilityCheck(DeviceHealth.Problem, "NEXFLOW is not reachable from this screen.");
            return;
        }

        BeginStabilityTest($"Calling NEXFLOW as WBMS would, for '{sensor}'…");
        try
        {
            var request = new SensorEventRequest
            {
                DeviceId = sensor,
                Reason = "Configuration test",
                WarehouseCode = ScopedWarehouse,
            };
            await Api.StartSensorSessionAsync(request, ct);
            // Stop follows start with the same request, so the test does not leave a session open
            // on NEXFLOW. A null answer from stop still counts as success. Only the wording
            // changes.
            var status = await Api.StopSensorSessionAsync(request, ct);

            // The call signs in as this operator, not with the WBMS credential, so Green proves
            // the endpoint and the sensor id only.
            SetStabilityCheck(DeviceHealth.Healthy,
                $"NEXFLOW accepted start and stop for '{sensor}'" + (status is null ? "." : ", and the session is closed again.")
                + " This proves the NEXFLOW end only — WBMS still needs its own Basic credential.");
        }
        catch (OperationCanceledException)
        {
            // A cancel shows as Unknown, not Unavailable, so it does not read as a failure. This
            // catch must stay above the general one, because C# rejects a specific catch placed
            // after a broader one.
            SetStabilityCheck(DeviceHealth.Waiting, "Test cancelled.");
        }
        catch (Exception ex)
        {
            SetStabilityCheck(DeviceHealth.Problem, ex.Message);
        }
        finally
        {
            // Runs on every path, so the test buttons are always enabled again.
            EndStabilityTest();
        }
    }

    /// <summary>
    /// Asks NEXFLOW to close the sensor session for this line — the call the
    /// desktop makes once a weighing is finished.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestStability))]
    private async Task TestStopLmsAsync(CancellationToken ct)
    {
        var sensor = ResolvedSensorId;
        if (sensor.Length == 0)
        {
            SetStabilityCheck(DeviceHealth.Problem, "Give this line a Warehouse and Line No, or a Sensor ID, before testing the NEXFLOW stop.");
            return;
        }
        if (Api is null)
        {
            SetStabilityCheck(DeviceHealth.Problem, "NEXFLOW is not reachable from this screen.");
            return;
        }

        BeginStabilityTest($"Asking NEXFLOW to close the session for '{sensor}'…");
        try
        {
            // Only the stop is sent, with no start first, mirroring what the desktop does after a
            // weighing.
            await Api.StopSensorSessionAsync(new SensorEventRequest
            {
                DeviceId = sensor,
                Reason = "Configuration test",
                WarehouseCode = ScopedWarehouse,
            }, ct);

            SetStabilityCheck(DeviceHealth.Healthy,
                $"NEXFLOW closed the session for '{sensor}'. This is the call the desktop makes once a weighing is finished, because WBMS reports its start but never its stop.");
        }
        catch (OperationCanceledException)
        {
            SetStabilityCheck(DeviceHealth.Waiting, "Test cancelled.");
        }
        catch (Exception ex)
        {
            SetStabilityCheck(DeviceHealth.Problem, ex.Message);
        }
        finally
        {
            EndStabilityTest();
        }
    }

    [RelayCommand]
    private void ToggleStabilityCallbackHelp()
    {
        // This command has no CanExecute, so the help can be toggled while a test is running.
        IsStabilityCallbackHelpVisible = !IsStabilityCallbackHelpVisible;
    }

    [RelayCommand(CanExecute = nameof(CanTestStability))]
    private Task TestStabilityStartAsync(CancellationToken ct) => CallWbmsAsync(start: true, ct);

    [RelayCommand(CanExecute = nameof(CanTestStability))]
    private Task TestStabilityStopAsync(CancellationToken ct) => CallWbmsAsync(start: false, ct);

    /// <summary>
    /// One flag gates all four test commands, so only one stability test runs at a time.
    /// </summary>
    private bool CanTestStability() => !IsTestingStability;

    /// <summary>
    /// Calls WBMS's own sensorStart or sensorStop through the device probe and
    /// shows what it answered.
    /// </summary>
    private async Task CallWbmsAsync(bool start, CancellationToken ct)
    {
        if (DeviceProbe is null)
        {
            SetStabilityCheck(DeviceHealth.Problem, "Device checks are unavailable.");
            return;
        }

        BeginStabilityTest(start ? "Starting the sensor…" : "Stopping the sensor…");
        try
        {
            // The probe gets a config built fresh from the current field values. It uses
            // AlignmentDeviceId as typed, not ResolvedSensorId.
            var result = await DeviceProbe.TestStabilitySensorAsync(CurrentSensor(), start, ct);
            SetStabilityCheck(result.Health, result.Message);
        }
        catch (OperationCanceledException)
        {
            SetStabilityCheck(DeviceHealth.Waiting, "Test cancelled.");
        }
        catch (Exception ex)
        {
            SetStabilityCheck(DeviceHealth.Problem, ex.Message);
        }
        finally
        {
            EndStabilityTest();
        }
    }

    /// <summary>
    /// The sensor id this page will file the sensor under — the configured
    /// device id when there is one, otherwise one derived from the line.
    /// </summary>
    public string ResolvedSensorId
        => WbmsSensorUrl.ResolveSensorId(AlignmentDeviceId, LineGateArea, WarehouseCode, LineNo);

    /// <summary>
    /// Warehouse code when one has been entered, otherwise null so the server
    /// falls back to its own scope — the same split <see cref="TestStabilityStatusAsync"/> uses.
    /// </summary>
    private string? ScopedWarehouse
        => string.IsNullOrWhiteSpace(WarehouseCode) ? null : WarehouseCode.Trim();

    /// <summary>
    /// The sensor id shown beside the device-id field, saying where it comes
    /// from — so the device id can be left blank when the derived one is right.
    /// </summary>
    public string SensorIdHint
    {
        get
        {
            // A configured device id wins and is shown trimmed, matching what CurrentSensor passes
            // on.
            if (!string.IsNullOrWhiteSpace(AlignmentDeviceId))
            {
                return $"WBMS is called with deviceid={AlignmentDeviceId.Trim()}, and NEXFLOW files the sensor under it.";
            }

            var resolved = ResolvedSensorId;
            return resolved.Length == 0
                ? "Left blank. Give this line a Warehouse and Line No, or a Sensor ID, before the sensor can be checked."
                : $"Left blank, so NEXFLOW files this line's sensor as '{resolved}'.";
        }
    }

    /// <summary>
    /// Asks the stability reader what it reads, then adds what NEXFLOW holds for
    /// the same sensor id.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestStability))]
    private async Task TestStabilityStatusAsync(CancellationToken ct)
    {
        if (DeviceProbe is null)
        {
            SetStabilityCheck(DeviceHealth.Problem, "Device checks are unavailable.");
            return;
        }

        BeginStabilityTest("Checking stability…");
        try
        {
            // The reader is asked only when it has a base URL. A blank warehouse picks the
            // overload without one, so the reader uses its own scope.
            var check = HasStabilityReader
                ? ScopedWarehouse is { } warehouse
                    ? await DeviceProbe.TestAlignmentEndpointAsync(CurrentCheckEndpoint(), ResolvedSensorId, warehouse, ct)
                    : await DeviceProbe.TestAlignmentEndpointAsync(CurrentCheckEndpoint(), ResolvedSensorId, ct)
                : null;
            // NEXFLOW is asked even when there is no reader, so a line with only a sensor id still
            // gets an answer.
            var (masterHealth, masterMessage) = await MasterRowAsync(ct);

            // check is null only when HasStabilityReader is false.
            if (check is null)
            {
                // No reader to ask. What NEXFLOW holds for the row is all there is to say.
                SetStabilityCheck(masterHealth ?? DeviceHealth.Waiting,
                    masterMessage ?? "This line has no reader to ask and no sensor id to look up.");
                return;
            }

            var message = masterMessage is null
                ? check.Message
                : check.Message + " " + masterMessage;

            // A reader that fails outranks the master; otherwise the master row's word stands.
            var health = masterHealth is null || check.Health == DeviceHealth.Problem ? check.Health : masterHealth.Value;

            SetStabilityCheck(health, message);
            // The sensor row shows the reader's own result, without the master's verdict mixed in.
            SetSensorCheck(check.Health, check.Message);
        }
        catch (OperationCanceledException)
        {
            SetStabilityCheck(DeviceHealth.Waiting, "Check cancelled.");
        }
        catch (Exception ex)
        {
            SetStabilityCheck(DeviceHealth.Problem, ex.Message);
        }
        finally
        {
            EndStabilityTest();
        }
    }

    /// <summary>
    /// What the NEXFLOW master says about this line's own sensor row. Green
    /// means the row exists and is enabled.
    /// </summary>
    private async Task<(DeviceHealth? Health, string? Message)> MasterRowAsync(CancellationToken ct)
    {
        var sensorId = ResolvedSensorId;
        // Returns (null, null), meaning there is nothing to add. The caller then keeps the
        // reader's health and message unchanged.
        if (sensorId.Length == 0 || Api is null)
        {
            return (null, null);
        }

        try
        {
            var sensor = ScopedWarehouse is { } warehouse
                ? await Api.GetSensorStatusAsync(sensorId, warehouse, ct)
                : await Api.GetSensorStatusAsync(sensorId, ct);

            // A sensor NEXFLOW does not know is Unavailable. A known but disabled one is Unknown,
            // not Green, because weighing goes ahead without it.
            return sensor is null
                ? (DeviceHealth.Problem, $"NEXFLOW has no sensor '{sensorId}' — register it in the Sensor master, or correct the id.")
                : (sensor.IsEnable ? DeviceHealth.Healthy : DeviceHealth.Waiting, Describe(sensor));
        }
        catch (Exception ex)
        {
            // A failed lookup becomes an Unavailable row instead of an exception, so the reader's
            // half of the status still shows.
            return (DeviceHealth.Problem, $"NEXFLOW could not be asked about '{sensorId}' ({ex.Message}).");
        }
    }

    private static string Describe(Core.Contracts.Dtos.SensorStatusDto sensor)
    {
        var stable = sensor.IsStable ? "stable" : "not stable";
        var started = sensor.LastStart is { } at ? $"last started {ToLocal(at):dd MMM HH:mm:ss}" : "never started";
        var disabled = sensor.IsEnable ? string.Empty : " It is disabled in the master, so weighing goes ahead without it.";

        return $"NEXFLOW holds '{sensor.SensorId}' as {stable} ({started}).{disabled}";
    }

    /// <summary>
    /// A Local value is kept as it is. Anything else, Unspecified included, is taken as UTC. For
    /// example, 08:00 Unspecified shows as 15:00 on a UTC+7 machine.
    /// </summary>
    private static DateTime ToLocal(DateTime value) => value.Kind == DateTimeKind.Local
        ? value
        : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();

    private bool HasStabilityReader => !string.IsNullOrWhiteSpace(AlignmentRestApiBaseUrl);

    /// <summary>
    /// Built on each call from the fields on screen, so a test uses what is typed now.
    /// </summary>
    private AlignmentRestApiConfig CurrentCheckEndpoint()
        => new()
        {
            BaseUrl = AlignmentRestApiBaseUrl,
            CheckPath = AlignmentRestApiCheckPath,
            TimeoutMs = AlignmentRestApiTimeoutMs,
            Username = AlignmentRestApiUsername,
            Password = AlignmentRestApiPassword,
        };

    private AlignmentSensorConfig CurrentSensor()
        => new()
        {
            DeviceId = AlignmentDeviceId,
            WbmsBaseUrl = AlignmentWbmsBaseUrl,
            WbmsStartPath = AlignmentWbmsStartPath,
            WbmsStopPath = AlignmentWbmsStopPath,
            LmsStopPath = AlignmentLmsStopPath,
        };

    private void BeginStabilityTest(string message)
    {
        // The flag is set and the commands re-queried before the first await, so every test button
        // is disabled while the call runs.
        IsTestingStability = true;
        NotifyStabilityCommands();
        SetStabilityCheck(DeviceHealth.Waiting, message);
    }

    private void EndStabilityTest()
    {
        IsTestingStability = false;
        NotifyStabilityCommands();
    }

    private void NotifyStabilityCommands()
    {
        // Any new command gated by CanTestStability has to be listed here. Otherwise its enabled
        // state does not follow IsTestingStability.
        TestStabilityStartCommand.NotifyCanExecuteChanged();
        TestStabilityStopCommand.NotifyCanExecuteChanged();
        TestStabilityStatusCommand.NotifyCanExecuteChanged();
        TestCallbackCommand.NotifyCanExecuteChanged();
    }

    private void SetStabilityCheck(DeviceHealth health, string message)
    {
        StabilityCheckHealth = health;
        StabilityCheckStatus = message;
    }

    /// <summary>
    /// The three endpoints as the desktop would call them, read off the URLs
    /// that would actually be called — not the base URL and path fields laid
    /// side by side, which run together with nothing between them.
    /// </summary>
    public string StabilityEndpointPreview
    {
        get
        {
            // A blank field asks for an address. A non-blank field that still gave no URL is
            // reported as naming no host.
            static string Missing(string url, string service, string calls)
                => string.IsNullOrWhiteSpace(url)
                    ? $"{calls}: enter the {service} address."
                    : $"{calls}: '{url.Trim()}' names no host to call.";

            var sensor = CurrentSensor();
            var start = WbmsSensorUrl.Start(sensor);
            var stop = WbmsSensorUrl.Stop(sensor);
            var check = AlignmentRestUrl.Check(AlignmentRestApiBaseUrl, AlignmentRestApiCheckPath);
            var lmsStop = WbmsSensorUrl.LmsStopBaseUrl(AlignmentRestApiBaseUrl, LmsBaseUrl);
            // The resolved id is used here, so the preview shows the derived id when the device id
            // is blank.
            var nexflowStop = WbmsSensorUrl.Build(lmsStop, AlignmentLmsStopPath, "/api/weighbridge/com/wbstop", ResolvedSensorId);

            return string.Join(Environment.NewLine,
                start is null || stop is null
                    ? Missing(AlignmentWbmsBaseUrl, "WBMS", "Start/Stop")
                    : string.Join(Environment.NewLine, $"Start: {start}", $"Stop:  {stop}"),
                check is null ? Missing(AlignmentRestApiBaseUrl, "stability reader", "Check") : $"Check: {check}",
                nexflowStop is null ? Missing(lmsStop, "NEXFLOW", "Stop NEXFLOW") : $"Stop NEXFLOW: {nexflowStop}");
        }
    }

    /// <summary>
    /// The full URL WBMS would be called at — the two separate fields are joined
    /// in one place, so the point where nobody knows whether the path slash is
    /// there can never be relied on.
    /// </summary>
    private static string HelpUrl(string baseUrl, string placeholder, string path, string fallbackPath, string? device)
    {
        // If Root gives nothing, the trimmed base is used as typed. Either way the trailing slash
        // is removed, so the fragment below supplies the only slash.
        var root = string.IsNullOrWhiteSpace(baseUrl)
            ? placeholder
            : AlignmentRestUrl.Root(baseUrl)?.ToString().TrimEnd('/') ?? baseUrl.Trim().TrimEnd('/');
        var fragment = string.IsNullOrWhiteSpace(path) ? fallbackPath : path.Trim();
        // A path typed without a slash still joins correctly. "api/sensorStop" becomes
        // "/api/sensorStop".
        if (!fragment.StartsWith('/'))
        {
            fragment = "/" + fragment;
        }

        // The device is only appended when it is given. The Check URL passes null and carries no
        // deviceid.
        return device is null ? $"{root}{fragment}" : $"{root}{fragment}?deviceid={device}";
    }

    /// <summary>
    /// What to write in WBMS when it has to call this machine back. The customer
    /// side is fixed and settled, so this is only the other direction.
    /// </summary>
    public string StabilityCallbackHelp
    {
        get
        {
            // Only the configured device id appears here. When it is blank, the placeholder is
            // shown, not the derived id.
            var device = string.IsNullOrWhiteSpace(AlignmentDeviceId) ? "<sensor id>" : AlignmentDeviceId.Trim();
            var lms = string.IsNullOrWhiteSpace(LmsBaseUrl) ? "<NEXFLOW base URL>" : LmsBaseUrl.Trim().TrimEnd('/');
            var wbmsStart = HelpUrl(AlignmentWbmsBaseUrl, "<WBMS base URL>", AlignmentWbmsStartPath, "/api/sensorStart", device);
            var wbmsStop = HelpUrl(AlignmentWbmsBaseUrl, "<WBMS base URL>", AlignmentWbmsStopPath, "/api/sensorStop", device);
            var check = HelpUrl(AlignmentRestApiBaseUrl, "<stability reader base URL>", AlignmentRestApiCheckPath, "/api/v1/com/stabilitystatus", device: null);

            return string.Join(Environment.NewLine,
                "1. This PC to WBMS — the three calls shown above, all set on this screen.",
                $"     Start: {wbmsStart}",
                "            sent when the entry pass is scanned.",
                $"     Stop:  {wbmsStop}",
                "            sent after submit, and on Clear.",
                $"     Check: {check}",
                "            asked before the weight is captured, and again at submit.",
                string.Empty,
                "2. WBMS back to NEXFLOW — configured on WBMS, not here. These are the calls to give it:",
                $"     POST {lms}/api/v1/com/startTimbangWB   on sensorStart",
                $"     POST {lms}/api/v1/com/stopTimbangWB    on sensorStop, and on a violation",
                string.Empty,
                "     Body: {\"deviceId\": \"" + device + "\", \"timestamp\": \"<ISO 8601>\", \"isViolation\": true|false}",
                "     The violation flag is the one that matters — it is the only word NEXFLOW gets",
                "     that the truck moved during the weighing.",
                string.Empty,
                "     Authentication is HTTP Basic, using the credential under",
                "     Business Unit → ERP Integration → Incoming. The business unit is taken from",
                "     the credential itself, so WBMS never says which unit it is acting for.",
                string.Empty,
                "     Test callback makes those two calls from here, so the NEXFLOW end can be proven",
                "     before WBMS is pointed at it. It signs in as this operator, not with WBMS's",
                "     credential, so it proves the endpoint and the sensor id — not the credential.",
                string.Empty,
                "Check stability does both: it asks the sensor, then says what NEXFLOW holds for the same",
                "sensor id. A sensor that answers here but never reaches NEXFLOW shows up as the second",
                "half disagreeing with the first. The desktop does not poll.");
        }
    }

    /// <summary>
    /// The distinct printer IDs currently defined in this bridge, suitable for
    /// populating output-routing pickers elsewhere in the settings UI.
    /// </summary>
    public IReadOnlyList<string> PrinterIds => Printers.Select(p => p.PrinterId).ToList();

    /// <summary>
    /// Refreshes <see cref="PrinterIdOptions"/> from the current printer rows —
    /// the source <see cref="BindOutputPrinterIdOptions"/> shares into every Map
    /// card's Output printer box.
    /// </summary>
    private void SyncPrinterIdOptions()
    {
        // The same collection is edited in place rather than replaced, so every Map card bound to
        // it sees the change. Ids still in use are never taken out: a combo whose chosen item leaves
        // its list writes null back, which would clear that output's printer. Duplicate printer ids
        // are kept in row order.
        var ids = Printers.Select(p => p.PrinterId).ToList();
        for (var i = PrinterIdOptions.Count - 1; i >= 0; i--)
        {
            if (!ids.Contains(PrinterIdOptions[i])) PrinterIdOptions.RemoveAt(i);
        }
        for (var i = 0; i < ids.Count; i++)
        {
            if (i >= PrinterIdOptions.Count || PrinterIdOptions[i] != ids[i]) PrinterIdOptions.Insert(i, ids[i]);
        }
        while (PrinterIdOptions.Count > ids.Count) PrinterIdOptions.RemoveAt(ids.Count);
    }

    /// <summary>
    /// A shared printer-driver probe. Bridge cards use it for grouped reachability,
    /// Test identity, and USB discovery. Set it before binding the UI.
    /// </summary>
    public IPrinterTester? PrinterTester
    {
        get => _printerTester;
        set
        {
            // The tester is pushed to the rows that exist now. After that, the output printer
            // options are bound again.
            _printerTester = value;
            foreach (var p in Printers)
            {
                p.Tester = value;
            }

            BindOutputPrinterIdOptions();
        }
    }

    /// <summary>
    /// Available Spooler Name entries for printer rows. Set them before binding
    /// Printer Definitions v2.8 cards so Spooler Name uses a dropdown instead of a
    /// free-text box.
    /// </summary>
    public IReadOnlyList<string> SpoolerNameOptions
    {
        get => _spoolerNameOptions;
        set
        {
            // A null value becomes an empty list. Every row shares this one list instance.
            _spoolerNameOptions = value ?? Array.Empty<string>();
            foreach (var p in Printers)
            {
                p.SpoolerNameOptions = _spoolerNameOptions;
            }
        }
    }

    /// <summary>Available Font Family entries for printer rows (v2.14+).</summary>
    public IReadOnlyList<string> FontFamilyOptions
    {
        get => _fontFamilyOptions;
        set
        {
            _fontFamilyOptions = value ?? Array.Empty<string>();
            foreach (var p in Printers)
            {
                p.FontFamilyOptions = _fontFamilyOptions;
            }
        }
    }

    /// <summary>Driver-reported paper sizes for the printer's spooler, used by row paper combos (v5.12+).</summary>
    public Func<string, IReadOnlyList<string>>? PaperSizeLookup
    {
        get => _paperSizeLookup;
        set
        {
            _paperSizeLookup = value;
            foreach (var p in Printers)
            {
                p.PaperSizeLookup = value;
                // Each row reloads its paper sizes right away, so its combo follows the new
                // lookup, or lack of one.
                p.RefreshPaperSizes();
            }
        }
    }
}
