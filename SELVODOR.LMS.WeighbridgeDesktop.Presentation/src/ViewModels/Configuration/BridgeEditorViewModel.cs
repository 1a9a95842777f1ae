/*
 * Backs the editor form for one weighbridge line: observable fields hold the scale, scanner, gate,
 * plate camera, alignment sensor and printer settings, and commands run live diagnostics against
 * them. Listening to the scanner subscribes to the running line's raw feed, gathers it into a
 * sample buffer, and on each chunk rebuilds an escaped transcript and a suggested frame delimiter
 * that the user can apply. Gate tests and device checks build a config with ToConfig and hand it
 * to an injected tester or probe, holding a busy flag and refreshing CanExecute around the call so
 * a second run cannot start meanwhile. When Scanner, GateTester or DeviceProbe is null, the
 * matching action reports that it is unavailable rather than running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class BridgeEditorViewModel : ObservableObject
{
    [ObservableProperty] private Guid? _id;
    [ObservableProperty] private int _bridgeId;

    /// <summary>
    /// Changing the scale mode also refreshes AlignmentModeHint, because the token-mode warning
    /// inside that hint reads ScaleMode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AlignmentModeHint))]
    private ScaleMode _scaleMode;
    [ObservableProperty] private ScaleParity _scaleParity;
    [ObservableProperty] private ScaleStopBits _scaleStopBits;
    [ObservableProperty] private ScaleHandshake _scaleHandshake;
    [ObservableProperty] private int _scaleTcpPort;
    private IReadOnlyList<string>? _scaleParserProfileIds;

    /// <summary>
    /// Built on first read and then kept. A saved profile id that is not among the known ones, say
    /// "custom1", is appended to the list so the picker can still show it; a blank or known id,
    /// matched ignoring case, yields the known list as is.
    /// </summary>
    public IReadOnlyList<string> ScaleParserProfileIds => _scaleParserProfileIds ??=
        string.IsNullOrWhiteSpace(ScaleParserProfileId) || ScaleProtocolProfiles.Known.Contains(ScaleParserProfileId, StringComparer.OrdinalIgnoreCase)
            ? ScaleProtocolProfiles.Known
            : [.. ScaleProtocolProfiles.Known, ScaleParserProfileId];

    public string ScaleParserProfileHint => ScaleProtocolProfiles.DescriptionOf(ScaleParserProfileId);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScannerClientMode))]
    private ScannerConnectionMode _scannerMode;

    /// <summary>
    /// True only for Client; every ScannerMode change raises it through the attribute above.
    /// </summary>
    public bool IsScannerClientMode => ScannerMode == ScannerConnectionMode.Client;

    /// <summary>
    /// Matches enum names ignoring case; null, blank or unrecognised text falls back to Server.
    /// </summary>
    private static ScannerConnectionMode ParseScannerMode(string? value) =>
        Enum.TryParse<ScannerConnectionMode>(value, ignoreCase: true, out var m) ? m : ScannerConnectionMode.Server;

    /// <summary>
    /// The scanner the running line holds, so the button can read it directly and the traffic is
    /// the line's real feed. Null when the line is not running.
    /// </summary>
    public IQrScanner? Scanner { get; set; }

    /// <summary>Where the scanner's traffic is posted to; when null it is handled in place.</summary>
    public IUiThreadDispatcher? UiThread { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScannerListenLabel))]
    private bool _isListeningToScanner;
    public string ScannerListenLabel => IsListeningToScanner ? "Stop listening" : "Listen to scanner";
    public bool HasScannerTraffic => !string.IsNullOrEmpty(ScannerTraffic);

    /// <summary>
    /// The frame delimiter the captured traffic suggests, for display.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApplySuggestedDelimiter))]
    [NotifyPropertyChangedFor(nameof(ApplyDelimiterLabel))]
    private string? _suggestedDelimiter;
    /// <summary>
    /// Null means there is nothing to apply, an empty string means the suggestion is to clear the
    /// delimiter, and any other text is the delimiter to set.
    /// </summary>
    private string? _suggestedDelimiterText;
    /// <summary>
    /// Held so that the same delegate instance can be removed from RawReceived when listening
    /// stops.
    /// </summary>
    private EventHandler<string>? _rawHandler;

    [RelayCommand]
    private void ToggleScannerListen()
    {
        // The same command toggles, so a press while listening only unsubscribes.
        if (IsListeningToScanner) { StopScannerListen(); return; }
        if (Scanner is null)
        {
            ScannerTrafficVerdict = "This line is not running, so there is no scanner to listen to. Save and restart first.";
            return;
        }

        // A new session starts from an empty sample so traffic from an earlier scan does not skew
        // the guess.
        _rawSample.Clear();
        ScannerTraffic = string.Empty;
        SuggestedDelimiter = null;
        _suggestedDelimiterText = null;
        ScannerTrafficVerdict = "Listening — scan a barcode now.";
        // Chunks may arrive on the scanner's own thread; with a dispatcher they are posted so the
        // bound properties change on the UI thread.
        _rawHandler = (_, chunk) =>
        {
            if (UiThread is null) OnRawReceived(chunk);
            else UiThread.Post(() => OnRawReceived(chunk));
        };
        Scanner.RawReceived += _rawHandler;
        IsListeningToScanner = true;
    }

    private void OnRawReceived(string chunk)
    {
        // Appends only while the sample is under 4096 characters; a chunk arriving at 4000 is
        // still added whole, so the sample can pass 4096, and later chunks are dropped while the
        // transcript and guess are still rebuilt.
        if (_rawSample.Length < 4096) _rawSample.Append(chunk);
        ScannerTraffic = ScannerDelimiterGuess.Escape(_rawSample.ToString());
        // The guess is made from the whole sample so far, weighed against the delimiter currently
        // configured.
        var guess = ScannerDelimiterGuess.From(_rawSample.ToString(), ScannerDelimiter);
        // No detected delimiter gives null, the "(none)" display gives an empty string meaning
        // "clear", and anything else keeps the display text as the value to apply.
        _suggestedDelimiterText = guess.Delimiter is null ? null : guess.Display == "(none)" ? string.Empty : guess.Display;
        SuggestedDelimiter = guess.Display;
        ScannerTrafficVerdict = guess.Message;
    }

    public void StopScannerListen()
    {
        // Removes the handler only when both it and the scanner exist, but clears the handler and
        // the flag either way.
        if (_rawHandler is not null && Scanner is not null) Scanner.RawReceived -= _rawHandler;
        _rawHandler = null;
        IsListeningToScanner = false;
    }

    [RelayCommand]
    private void ApplySuggestedDelimiter()
    {
        // Without a suggestion the command does nothing.
        if (_suggestedDelimiterText is null) return;
        ScannerDelimiter = _suggestedDelimiterText;
        ScannerTrafficVerdict = _suggestedDelimiterText.Length == 0
            ? $"Frame Delimiter cleared — codes will be closed by a {ScannerFrameTimeoutMs} ms pause. "
              + "Save and restart to read with it."
            : "Frame Delimiter set to " + SuggestedDelimiter + ". Save and restart to read with it.";
        // ScannerDelimiter now equals the suggestion, so CanApplySuggestedDelimiter has turned
        // false and must be raised by hand.
        OnPropertyChanged(nameof(CanApplySuggestedDelimiter));
    }
    public string ApplyDelimiterLabel => _suggestedDelimiterText == string.Empty
        ? "Clear the delimiter"
        : "Use this delimiter";
    /// <summary>
    /// Offered only when there is a suggestion and it differs from the current delimiter, so
    /// applying it once disables the button.
    /// </summary>
    public bool CanApplySuggestedDelimiter => _suggestedDelimiterText is not null
                                            && _suggestedDelimiterText != ScannerDelimiter;

    [ObservableProperty] private string? _scalePortError;
    [ObservableProperty] private string? _scaleComPortNote;
    [ObservableProperty] private string? _scannerPortError;
    [ObservableProperty] private string? _scannerBindIpWarning;
    [ObservableProperty] private string? _gatePortError;
    [ObservableProperty] private GateCommandMode _gateCommandMode;
    [ObservableProperty] private int _gateTcpPort;
    [ObservableProperty] private int _gateOpenDelaySeconds;
    [ObservableProperty] private int _gateAutoCloseSeconds;
    [ObservableProperty] private bool _plateEnabled;
    [ObservableProperty] private PlateFailSafe _plateFailSafe;

    /// <summary>
    /// Matches ignoring case; null or unrecognised text falls back to PersistentWithAck.
    /// </summary>
    private static GateCommandMode ParseGateCommandMode(string? value) =>
        Enum.TryParse<GateCommandMode>(value, ignoreCase: true, out var m) ? m : GateCommandMode.PersistentWithAck;

    [RelayCommand]
    private async Task TestPlateCapture()
    {
        if (string.IsNullOrWhiteSpace(PlateSnapshotUrl))
        {
            PlateTestStatus = "Enter a snapshot URL first";
            return;
        }

        // Runs with no cancellation token, so the command lasts until the probe returns; the image
        // and message both come from its result.
        var capture = await PlateCameraProbe.CaptureAsync(PlateSnapshotUrl, PlateTimeoutMs, CancellationToken.None);
        PlateTestImage = capture.Image;
        PlateTestStatus = capture.Message;
    }

    [ObservableProperty] private byte[]? _plateTestImage;

    public IGateTester? GateTester { get; set; }

    public bool HasGateTestStatus => !string.IsNullOrEmpty(GateTestStatus);

    /// <summary>Green when the gate opened, red when it did not — so a silent failure cannot be missed.</summary>
    public string GateTestStatusColor => GateTestFailed ? "#C0392B" : "#0F7A4D";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GateTestStatusColor))]
    private bool _gateTestFailed;

    [ObservableProperty] private bool _isGateTesting;

    /// <summary>
    /// Open and close share one CanExecute, so while either test runs both buttons are disabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestGate))]
    private Task TestGateOpenAsync(CancellationToken ct) =>
        RunGateDiagnosticAsync(t => t.TestOpenAsync(ToConfig(), ct), "Opening gate…");

    [RelayCommand(CanExecute = nameof(CanTestGate))]
    private Task TestGateCloseAsync(CancellationToken ct) =>
        RunGateDiagnosticAsync(t => t.TestCloseAsync(ToConfig(), ct), "Closing gate…");

    private bool CanTestGate() => !IsGateTesting;

    /// <summary>
    /// Shows the busy message, runs the given tester call, then shows its result as failed when Ok
    /// is false; with no tester it reports failure at once.
    /// </summary>
    private async Task RunGateDiagnosticAsync(
        Func<IGateTester, Task<GateTestResult>> operation,
        string busyMessage)
    {
        if (GateTester is null)
        {
            SetGateStatus(failed: true, "Gate diagnostics are unavailable.");
            return;
        }

        IsGateTesting = true;
        // IsGateTesting is not wired to the commands by attribute, so both have to be told to
        // requery here and again in finally.
        TestGateOpenCommand.NotifyCanExecuteChanged();
        TestGateCloseCommand.NotifyCanExecuteChanged();
        SetGateStatus(failed: false, busyMessage);
        try
        {
            // Resumes on the captured context so the status properties change on the thread that
            // started the command.
            var result = await operation(GateTester).ConfigureAwait(true);
            SetGateStatus(failed: !result.Ok, result.Message);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends as a failed status carrying the
            // exception's message.
            SetGateStatus(failed: true, ex.Message);
        }
        finally
        {
            IsGateTesting = false;
            TestGateOpenCommand.NotifyCanExecuteChanged();
            TestGateCloseCommand.NotifyCanExecuteChanged();
        }
    }

    private void SetGateStatus(bool failed, string message)
    {
        GateTestFailed = failed;
        GateTestStatus = message;
    }

    [ObservableProperty] private bool _isCheckingDevices;

    public ILineDeviceProbe? DeviceProbe { get; set; }

    public bool HasScannerCheck => !string.IsNullOrEmpty(ScannerCheckStatus);
    public bool HasSensorCheck => !string.IsNullOrEmpty(SensorCheckStatus);

    /// <summary>
    /// Sensor result shown under Scale — on the scale-token modes, the REST fallback included.
    /// </summary>
    public bool ShowSensorCheckInScaleCard =>
        HasSensorCheck && ScaleIncludesAlignmentSensor;

    /// <summary>Sensor result in its own card when the sensor is read over REST.</summary>
    public bool ShowSensorCheckInSensorCard => HasSensorCheck && IsAlignmentSensorSectionVisible;

    public string ScannerCheckColor => HealthColour(ScannerCheckHealth);
    public string SensorCheckColor => HealthColour(SensorCheckHealth);

    /// <summary>
    /// Healthy and Waiting get their own shades; Problem and any other value fall to the same shade
    /// as a failed gate test.
    /// </summary>
    private static string HealthColour(DeviceHealth health) => health switch
    {
        DeviceHealth.Healthy => "#0F7A4D",
        DeviceHealth.Waiting => "#B7791F",
        _ => "#C0392B",
    };

    [RelayCommand(CanExecute = nameof(CanCheckDevices))]
    private async Task CheckDevicesAsync(CancellationToken ct)
    {
        if (DeviceProbe is null)
        {
            SetScannerCheck(DeviceHealth.Problem, "Device checks are unavailable.");
            SetSensorCheck(DeviceHealth.Problem, "Device checks are unavailable.");
            return;
        }

        // Both results go to Waiting first, so the form shows "Checking…" for each device before
        // any I/O.
        IsCheckingDevices = true;
        CheckDevicesCommand.NotifyCanExecuteChanged();
        SetScannerCheck(DeviceHealth.Waiting, "Checking…");
        SetSensorCheck(DeviceHealth.Waiting, "Checking…");
        try
        {
            // Let the caller show the busy state before device I/O starts.
            await Task.Yield();

            // One config snapshot serves both checks, so they test the same edits.
            var cfg = ToConfig();
            // The checks run one after the other; an exception from the scanner check skips the
            // sensor check and puts the same message on both.
            var scanner = await DeviceProbe.CheckScannerAsync(cfg, ct).ConfigureAwait(true);
            SetScannerCheck(scanner.Health, scanner.Message);

            var sensor = await DeviceProbe.CheckAlignmentSensorAsync(cfg, ct).ConfigureAwait(true);
            SetSensorCheck(sensor.Health, sensor.Message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves both results in Waiting rather than Problem.
            SetScannerCheck(DeviceHealth.Waiting, "Check cancelled.");
            SetSensorCheck(DeviceHealth.Waiting, "Check cancelled.");
        }
        catch (Exception ex)
        {
            SetScannerCheck(DeviceHealth.Problem, ex.Message);
            SetSensorCheck(DeviceHealth.Problem, ex.Message);
        }
        finally
        {
            IsCheckingDevices = false;
            CheckDevicesCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanCheckDevices() => !IsCheckingDevices;

    private void SetScannerCheck(DeviceHealth health, string message)
    {
        ScannerCheckHealth = health;
        ScannerCheckStatus = message;
    }

    private void SetSensorCheck(DeviceHealth health, string message)
    {
        SensorCheckHealth = health;
        SensorCheckStatus = message;
    }

    /// <summary>
    /// Copies every plate recogniser setting from the given config onto the form.
    /// </summary>
    public void ApplyPlateConfig(PlateRecognizerConfig cfg)
    {
        PlateEnabled = cfg.Enabled;
        PlateSnapshotUrl = cfg.SnapshotUrl;
        PlateTimeoutMs = cfg.TimeoutMs;
        PlateFailSafe = cfg.FailSafe;
        PlateAppliesTo = cfg.AppliesTo;
        PlateMinConfidencePct = cfg.MinConfidencePct;
        PlateMaxRetry = cfg.MaxRetry;
    }

    /// <summary>
    /// Take each printer's layout from the machine's own file, where that file holds the printer.
    /// </summary>
    public void ApplyLocalPrinterSettings(IReadOnlyList<PrinterConfig> filePrinters)
    {
        foreach (var printer in Printers)
        {
            // Printers are matched by id ignoring case; the first match in the file wins, and
            // printers absent from the file keep their current layout.
            var local = filePrinters.FirstOrDefault(p => string.Equals(p.PrinterId, printer.PrinterId, StringComparison.OrdinalIgnoreCase));
            if (local is null) continue;
            printer.LeftMarginMm = local.LeftMarginMm;
            printer.TopMarginMm = local.TopMarginMm;
            printer.FontFamily = local.FontFamily;
            printer.FontWeight = local.FontWeight;
            // The file's text scale is turned into a percent and snapped to the nearest option the
            // picker offers.
            printer.TextSizePercent = PrintTextScale.NearestOption(PrintTextScale.PercentOf(local));
            printer.Orientation = local.Orientation;
            printer.PaperName = local.PaperName;
            printer.RenderMode = local.RenderMode;
        }
    }

    /// <summary>
    /// The machine's own sensor credentials — the sensor answers on the workstation that reads it,
    /// so these belong to that machine.
    /// </summary>
    public void ApplyLocalSensorSettings(AlignmentSensorConfig? saved)
    {
        // Does nothing when there is no saved config or it has no REST section, leaving the
        // current credentials as they are.
        if (saved?.RestApi is not { } local) return;
        AlignmentRestApiUsername = local.Username;
        AlignmentRestApiPassword = local.Password;
    }

    /// <summary>
    /// Backs the line form's 'alignment sensor' two-way button. True while the configured
    /// mode is one that reads a sensor — REST or scale-token; false once it is Offline.
    /// </summary>
    public bool HasAlignmentSensor
    {
        get => AlignmentMode != AlignmentSensorMode.None;
        set
        {
            // Turning the switch on from None picks RestApi; turning it on while any sensor mode
            // is set is a no-op, so token modes are kept.
            if (value == HasAlignmentSensor) return;
            AlignmentMode = value ? AlignmentSensorMode.RestApi : AlignmentSensorMode.None;
        }
    }

    /// <summary>
    /// True on the scale-token modes, never on REST or Offline.
    /// </summary>
    public bool ScaleIncludesAlignmentSensor
    {
        get => AlignmentMode is AlignmentSensorMode.SerialToken or AlignmentSensorMode.SerialTokenOrRestApi;
        set
        {
            // Clearing this moves to RestApi, not None, so the line keeps a sensor.
            if (value == ScaleIncludesAlignmentSensor) return;
            AlignmentMode = value
                ? AlignmentSensorMode.SerialToken
                : AlignmentSensorMode.RestApi;
        }
    }

    public bool IsScaleTokenSectionVisible => ScaleIncludesAlignmentSensor;

    /// <summary>
    /// True only for RestApi; SerialTokenOrRestApi shows its settings in the scale section instead.
    /// </summary>
    public bool IsAlignmentSensorSectionVisible => AlignmentMode == AlignmentSensorMode.RestApi;

    [ObservableProperty] private AlignmentFailSafe _alignmentFailSafe;
    [ObservableProperty] private bool _isTestingStability;
    [ObservableProperty] private bool _isStabilityCallbackHelpVisible;

    private IPrinterTester? _printerTester;
    private Func<string, IReadOnlyList<string>>? _paperSizeLookup;

    // Backs the read-only help line under the mode button: what the chosen mode means
    // and whether it reads anything.
    public string AlignmentModeHint => AlignmentMode switch
    {
        AlignmentSensorMode.None =>
            "This line has no alignment sensor. Centering is not checked and weighing is allowed without it.",
        AlignmentSensorMode.SerialToken =>
            "The scale streams alignment tokens together with the weight." + TokenModeWarning,
        AlignmentSensorMode.RestApi =>
            "A separate sensor answered over HTTP. Give its address below — an IP is enough.",
        _ =>
            "Tokens from the scale, with REST as a fallback. The fallback is not built yet, so this behaves like Scale tokens." + TokenModeWarning,
    };

    /// <summary>
    /// Token modes need a TCP scale, so the warning is stronger when the scale is Serial.
    /// </summary>
    private string TokenModeWarning => ScaleMode == ScaleMode.Serial
        ? " This line's scale is Serial, and tokens are only read from a TCP scale stream — as set, no sensor runs and centering is never checked."
        : " Only a TCP scale carries them.";

    public bool HasStabilityCheck => !string.IsNullOrEmpty(StabilityCheckStatus);

    public string StabilityCheckColor => HealthColour(StabilityCheckHealth);

    public IWeighbridgeApiClient? Api { get; set; }
}
