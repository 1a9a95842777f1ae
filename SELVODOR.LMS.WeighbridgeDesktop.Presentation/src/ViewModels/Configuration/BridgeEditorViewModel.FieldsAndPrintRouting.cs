/*
 * Holds the editable settings of one weighbridge line (scale, scanner, gate, plate snapshot,
 * alignment sensor, printers and print routing) as bindable properties, and builds them from a
 * BridgeConfig. The constructor subscribes to the Printers and PrintRoutingRules collections, so
 * each add or remove re-pushes shared dependencies into every item and refreshes the printer-id
 * pool. Routing rules are keyed by the pair (transaction flow, stage); validation keeps the first
 * rule for a pair and flags each later one, then writes a warning. FromConfig sets the scalar
 * fields first and then adds printers and rules, so those same handlers wire and validate
 * everything during load.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class BridgeEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field becomes a public property with change notification; these
    /// defaults apply only to a new line, since FromConfig assigns every one of them from the
    /// config.
    /// </summary>
    [ObservableProperty] private string _warehouseCode = string.Empty;
    /// <summary>
    /// Kept as text rather than GateArea; FromConfig writes GateArea.ToString() here, and
    /// ParseGateArea turns text back into the enum, so this default equals that method's fallback.
    /// </summary>
    [ObservableProperty] private string _lineGateArea = nameof(GateArea.Out);
    [ObservableProperty] private string _lineNo = string.Empty;
    [ObservableProperty] private string _bridgeName = string.Empty;
    [ObservableProperty] private bool _isEnable = true;
    /// <summary>
    /// A plain auto-property with no change notification, so a binding will not refresh if this is
    /// set after the view has read it.
    /// </summary>
    public bool MasterIsEnable { get; set; } = true;
    // Scale
    [ObservableProperty] private string _scaleComPort = string.Empty;
    [ObservableProperty] private int _scaleBaudRate = 9600;
    [ObservableProperty] private int _scaleDataBits = 8;
    [ObservableProperty] private int _scaleReadTimeoutMs = 500;
    [ObservableProperty] private int _scaleWriteTimeoutMs = 500;
    [ObservableProperty] private int _scaleReadIntervalMs = 200;
    [ObservableProperty] private string _scaleTcpHost = string.Empty;
    [ObservableProperty] private string _scaleParserProfileId = "default";
    [ObservableProperty] private string _scaleAlignOkToken = "Status SYes";
    [ObservableProperty] private string _scaleAlignNotOkToken = "Status SNo";

    // Scanner
    public IReadOnlyList<ScannerConnectionMode> ScannerModes { get; } =
        [ScannerConnectionMode.Client, ScannerConnectionMode.Server];

    [ObservableProperty] private string _scannerBindIp = "0.0.0.0";
    [ObservableProperty] private string _scannerHost = string.Empty;
    [ObservableProperty] private int _scannerPort = 6000;
    [ObservableProperty] private string _scannerEncoding = "ASCII";
    /// <summary>
    /// This literal holds four characters (backslash, r, backslash, n), unlike the gate commands
    /// below, whose strings contain real carriage-return and line-feed characters.
    /// </summary>
    [ObservableProperty] private string _scannerDelimiter = "\\r\\n";
    [ObservableProperty] private int _scannerMaxFrameLength = 512;
    [ObservableProperty] private int _scannerFrameTimeoutMs = 250;
    /// <summary>
    /// NotifyPropertyChangedFor also raises the computed HasScannerTraffic, so anything bound to it
    /// updates whenever the traffic text changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScannerTraffic))]
    private string _scannerTraffic = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApplySuggestedDelimiter))]
    private string _scannerTrafficVerdict = string.Empty;
    private readonly StringBuilder _rawSample = new();

    // Gate
    public IReadOnlyList<GateCommandMode> GateCommandModes { get; } =
        [GateCommandMode.ConnectPerCommand, GateCommandMode.PersistentWithAck];

    [ObservableProperty] private string _gateTcpHost = string.Empty;
    [ObservableProperty] private int _gateConnectTimeoutMs = 3000;
    [ObservableProperty] private int _gateAckTimeoutMs = 2000;
    [ObservableProperty] private string _gateOpenCommand = "OPEN\r\n";
    [ObservableProperty] private string _gateCloseCommand = "CLOSE\r\n";

    // LPR snapshot
    [ObservableProperty] private string _plateSnapshotUrl = string.Empty;
    [ObservableProperty] private int _plateTimeoutMs = 4000;
    [ObservableProperty] private OperationMode _plateAppliesTo = OperationMode.Inbound;
    [ObservableProperty] private int _plateMinConfidencePct = 85;
    [ObservableProperty] private int _plateMaxRetry = 2;
    [ObservableProperty] private string _plateTestStatus = string.Empty;

    // Gate / Scanner / Sensor — inline connection and detection tests.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGateTestStatus))]
    private string _gateTestStatus = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScannerCheck))]
    private string _scannerCheckStatus = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScannerCheckColor))]
    private DeviceHealth _scannerCheckHealth = DeviceHealth.Waiting;
    /// <summary>
    /// One status string drives three computed flags, including whether the message shows in the
    /// scale card or in the sensor card, so all three are raised together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSensorCheck), nameof(ShowSensorCheckInScaleCard), nameof(ShowSensorCheckInSensorCard))]
    private string _sensorCheckStatus = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SensorCheckColor))]
    private DeviceHealth _sensorCheckHealth = DeviceHealth.Waiting;

    // Alignment sensor
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAlignmentSensor))]
    [NotifyPropertyChangedFor(nameof(ScaleIncludesAlignmentSensor))]
    [NotifyPropertyChangedFor(nameof(IsAlignmentSensorSectionVisible))]
    [NotifyPropertyChangedFor(nameof(IsScaleTokenSectionVisible))]
    [NotifyPropertyChangedFor(nameof(AlignmentModeHint))]
    [NotifyPropertyChangedFor(nameof(ShowSensorCheckInScaleCard))]
    [NotifyPropertyChangedFor(nameof(ShowSensorCheckInSensorCard))]
    private AlignmentSensorMode _alignmentMode = AlignmentSensorMode.SerialToken;

    /// <summary>
    /// The endpoint preview and callback help are computed from several URL and path fields, so
    /// each contributing field must list them here; a field left off would leave those texts stale
    /// after it is edited.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityEndpointPreview), nameof(StabilityCallbackHelp))]
    private string _alignmentRestApiBaseUrl = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityEndpointPreview), nameof(StabilityCallbackHelp))]
    private string _alignmentRestApiCheckPath = "/api/v1/com/stabilitystatus";

    [ObservableProperty] private int _alignmentRestApiTimeoutMs = 2000;
    [ObservableProperty] private string _alignmentRestApiUsername = string.Empty;
    [ObservableProperty] private string _alignmentRestApiPassword = string.Empty;

    /// <summary>
    /// The device id also feeds ResolvedSensorId and SensorIdHint, so four computed properties are
    /// raised from this one field.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview), nameof(ResolvedSensorId), nameof(SensorIdHint))]
    private string _alignmentDeviceId = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    private string _alignmentWbmsBaseUrl = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    private string _alignmentWbmsStartPath = "/api/sensorStart";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    private string _alignmentWbmsStopPath = "/api/sensorStop";

    /// <summary>
    /// Unlike its neighbours, this path raises only the endpoint preview and not the callback help.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityEndpointPreview))]
    private string _alignmentLmsStopPath = "/api/weighbridge/com/wbstop";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStabilityCheck))]
    private string _stabilityCheckStatus = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCheckColor))]
    private DeviceHealth _stabilityCheckHealth = DeviceHealth.Waiting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    private string _lmsBaseUrl = string.Empty;

    // Printers
    public ObservableCollection<PrinterEditorViewModel> Printers { get; } = new();

    // Line-level pool of printer IDs; mirrors Printers.PrinterId.
    // Output rules pick from this instead of typing free text so a typo
    // here would never make it to a saved routing rule.
    public ObservableCollection<string> PrinterIdOptions { get; } = new();

    // Spooler + font choices are app-level (no per-line config). Held here
    // only long enough to push into each new PrinterEditorViewModel — the
    // VM itself doesn't know how to enumerate the OS.
    private IReadOnlyList<string> _spoolerNameOptions = Array.Empty<string>();
    /// <summary>
    /// Both option lists start as empty arrays rather than null, so a printer editor handed them
    /// before they are assigned still gets an empty but usable list.
    /// </summary>
    private IReadOnlyList<string> _fontFamilyOptions = Array.Empty<string>();

    /// <summary>
    /// Order matters: ValidatePrintRoutingRules treats the earliest rule for a (flow, stage) pair
    /// as the one that prints and marks later ones as duplicates.
    /// </summary>
    public ObservableCollection<PrintRoutingRuleEditorViewModel> PrintRoutingRules { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPrintRoutingWarning))]
    private string _printRoutingWarning = string.Empty;

    /// <summary>
    /// The handlers are attached here because an object initializer runs after the constructor, so
    /// the adds FromConfig makes later already go through them.
    /// </summary>
    public BridgeEditorViewModel()
    {
        // On each add or remove, new printers get a PrinterId listener that resyncs the pool while
        // the id is typed; then PrinterIds is raised, the pool is synced and the rules are
        // rebound. The null-coalescing to an empty sequence covers events that carry no NewItems.
        Printers.CollectionChanged += (_, e) =>
        {
            // The pool follows each printer's id as it is typed, as well as adds and removes.
            foreach (var p in e.NewItems?.Cast<PrinterEditorViewModel>() ?? [])
                p.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(PrinterEditorViewModel.PrinterId)) SyncPrinterIdOptions(); };
            OnPropertyChanged(nameof(PrinterIds));
            SyncPrinterIdOptions();
            BindOutputPrinterIdOptions();
            // This loops over all printers, not just the new ones, so every printer ends up with
            // the same tester, option lists and paper-size lookup; adding the fifth printer
            // refreshes paper sizes on all five.
            foreach (var p in Printers)
            {
                p.Tester = _printerTester;
                p.SpoolerNameOptions = _spoolerNameOptions;
                p.FontFamilyOptions = _fontFamilyOptions;
                p.PaperSizeLookup = _paperSizeLookup;
                p.RefreshPaperSizes();
            }
        };

        // Old rules are unwatched before new ones are watched, so a replaced rule keeps no
        // handler. Then the empty state is raised, options are rebound and the whole list is
        // revalidated.
        PrintRoutingRules.CollectionChanged += (_, e) =>
        {
            foreach (var rule in e.OldItems?.Cast<PrintRoutingRuleEditorViewModel>() ?? [])
                UnwatchRule(rule);
            foreach (var rule in e.NewItems?.Cast<PrintRoutingRuleEditorViewModel>() ?? [])
                WatchRule(rule);
            OnPropertyChanged(nameof(ShowPrintRoutingEmptyState));
            BindOutputPrinterIdOptions();
            ValidatePrintRoutingRules();
        };
    }

    /// <summary>
    /// The id is built from the current count in two-digit form: with two printers the new one is
    /// "PRN-03", and with 99 it is "PRN-100", because D2 only sets a minimum width.
    /// </summary>
    [RelayCommand]
    private void AddPrinter() =>
        Printers.Add(new PrinterEditorViewModel
        {
            PrinterId = $"PRN-{Printers.Count + 1:D2}",
            Type = PrinterType.EscPosThermal,
            Connection = PrinterConnection.Network,
            Port = 9100,
            PaperWidthMm = 80
        });

    [RelayCommand]
    private void RemovePrinter(PrinterEditorViewModel printer) => Printers.Remove(printer);

    /// <summary>
    /// Raised by the PrintRoutingRules handler, since a computed property gets no change
    /// notification of its own.
    /// </summary>
    public bool ShowPrintRoutingEmptyState => PrintRoutingRules.Count == 0;

    public bool HasPrintRoutingWarning => !string.IsNullOrEmpty(PrintRoutingWarning);

    /// <summary>
    /// Has no backing field, so ValidatePrintRoutingRules raises it explicitly after updating every
    /// rule's IsDuplicate.
    /// </summary>
    public bool HasPrintRoutingDuplicates =>
        PrintRoutingRules.Any(r => r.IsDuplicate);

    /// <summary>
    /// Every rule gets the same PrinterIdOptions instance, so later pool syncs reach all dropdowns
    /// without rebinding. It runs on both printer and rule changes, so rules loaded before any
    /// printer still end up wired.
    /// </summary>
    private void BindOutputPrinterIdOptions()
    {
        foreach (var rule in PrintRoutingRules)
        {
            rule.PrinterIdOptions = PrinterIdOptions;
            rule.TestPrint = TestPrintJobAsync;
        }
    }

    /// <summary>
    /// Used as each rule's TestPrint delegate. The rule's printerId is matched against the line's
    /// printers after trimming both sides, so " PRN-01 " matches "prn-01"; the first match is
    /// converted with ToConfig and handed to the tester.
    /// </summary>
    private Task<PrinterTestResult> TestPrintJobAsync(
        PrintTransactionFlow flow, PrintStage stage, PrintDocType docType,
        string printerId, CancellationToken ct)
    {
        // Returns a completed failed result instead of throwing, so callers always get a
        // PrinterTestResult to await and show.
        if (_printerTester is null)
            return Task.FromResult(PrinterTestResult.Fail("Printer diagnostics are unavailable."));

        // Resolve the printer from the line's pool — case-insensitive on the
        // PrinterId so "Ticket" in the rule and "ticket" in the pool still match.
        var printerVm = Printers.FirstOrDefault(p =>
            string.Equals(p.PrinterId.Trim(), printerId.Trim(), StringComparison.OrdinalIgnoreCase));
        // An id that matches no printer also gives a failed result, and no print is attempted.
        if (printerVm is null)
            return Task.FromResult(PrinterTestResult.Fail(
                $"No printer '{printerId}' is defined on this line. Add it under Printers first."));

        return _printerTester.PrintSampleAsync(printerVm.ToConfig(), docType, flow, stage, ct);
    }

    /// <summary>
    /// Combinations come flow-major. The cast to a nullable tuple lets FirstOrDefault return null
    /// when every cell is taken; without it the default tuple would look like a real cell made of
    /// each enum's default value.
    /// </summary>
    [RelayCommand]
    private void AddPrintRoutingRule()
    {
        // Find the first (flow, stage) cell that has no rule yet.
        var firstFree = AllCombinations()
            .Cast<(PrintTransactionFlow Flow, PrintStage Stage)?>()
            .FirstOrDefault(c => !PrintRoutingRules.Any(r =>
                r.TransactionFlow == c!.Value.Flow && r.Stage == c.Value.Stage));
        if (firstFree is null)
        {
            // This message does not last past the next validation: any later rule change runs
            // ValidatePrintRoutingRules, which overwrites the warning.
            PrintRoutingWarning = "Every Transaction Flow and Stage combination already has a rule.";
            return;
        }
        PrintRoutingWarning = string.Empty;

        // The Add fires the collection handler, which watches the rule, sets TestPrint and
        // validates the list.
        PrintRoutingRules.Add(new PrintRoutingRuleEditorViewModel
        {
            TransactionFlow = firstFree.Value.Flow,
            Stage = firstFree.Value.Stage,
            // Wire the PrinterId dropdown to the line's pool so the user
            // picks an existing printer instead of typing.
            PrinterIdOptions = PrinterIdOptions
        });
    }

    [RelayCommand]
    private void RemovePrintRoutingRule(PrintRoutingRuleEditorViewModel rule) =>
        PrintRoutingRules.Remove(rule);

    /// <summary>
    /// A cross join with flows outer and stages inner. With F flow values and S stage values it
    /// yields F×S pairs, which is the cap AddPrintRoutingRule reaches before reporting that every
    /// combination is used.
    /// </summary>
    private static IEnumerable<(PrintTransactionFlow Flow, PrintStage Stage)> AllCombinations() =>
        from flow in Enum.GetValues<PrintTransactionFlow>()
        from stage in Enum.GetValues<PrintStage>()
        select (flow, stage);

    /// <summary>
    /// Every rule's flag is recomputed on each pass, so fixing one combination clears its flag.
    /// HashSet.Add returns false for a pair already seen, which makes the first rule win.
    /// </summary>
    private void ValidatePrintRoutingRules()
    {
        var seen = new HashSet<(PrintTransactionFlow Flow, PrintStage Stage)>();
        var duplicates = new List<string>();

        foreach (var rule in PrintRoutingRules)
        {
            var key = (rule.TransactionFlow, rule.Stage);
            // Example: rules for (X,S1), (Y,S1), (X,S1), (X,S1) flag the third and fourth; "X ×
            // S1" is collected twice, and Distinct in the warning reduces it to one mention.
            var isDuplicate = !seen.Add(key);
            rule.IsDuplicate = isDuplicate;
            if (isDuplicate)
                duplicates.Add($"{rule.TransactionFlow} × {rule.Stage}");
        }

        PrintRoutingWarning = duplicates.Count == 0
            ? string.Empty
            : string.Join(", ", duplicates.Distinct()) +
              " is configured more than once. Only the first rule will print.";

        OnPropertyChanged(nameof(HasPrintRoutingDuplicates));
    }

    /// <summary>
    /// Watch and Unwatch use the same method group, so -= removes exactly the handler += added.
    /// </summary>
    private void WatchRule(PrintRoutingRuleEditorViewModel rule) =>
        rule.PropertyChanged += OnRuleCombinationChanged;

    private void UnwatchRule(PrintRoutingRuleEditorViewModel rule) =>
        rule.PropertyChanged -= OnRuleCombinationChanged;

    /// <summary>
    /// Only flow and stage form the duplicate key, so other rule edits such as the chosen printer
    /// skip revalidation.
    /// </summary>
    private void OnRuleCombinationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PrintRoutingRuleEditorViewModel.TransactionFlow)
                           or nameof(PrintRoutingRuleEditorViewModel.Stage))
            ValidatePrintRoutingRules();
    }

    /// <summary>
    /// Case-insensitive and trimmed, so " out " parses to Out. Null, empty or unrecognised text
    /// also falls back to Out.
    /// </summary>
    public static GateArea ParseGateArea(string? value) =>
        Enum.TryParse<GateArea>(value?.Trim(), true, out var area) ? area : GateArea.Out;

    /// <summary>
    /// The initializer assigns through the generated property setters, so their change
    /// notifications run before any view is bound. LmsStopPath is passed through
    /// WbmsSensorUrl.LmsStopPath rather than copied as stored.
    /// </summary>
    public static BridgeEditorViewModel FromConfig(BridgeConfig c)
    {
        var vm = new BridgeEditorViewModel
        {
            Id = c.LineId,
            BridgeId = c.BridgeId,
            IsEnable = c.IsEnable,
            WarehouseCode = c.WarehouseCode,
            LineNo = c.LineNo,
            BridgeName = c.BridgeName,
            LineGateArea = c.GateArea.ToString(),

            ScaleMode = c.ScaleMode,
            ScaleComPort = c.ScaleComPort,
            ScaleBaudRate = c.ScaleBaudRate,
            ScaleParity = c.ScaleParity,
            ScaleDataBits = c.ScaleDataBits,
            ScaleStopBits = c.ScaleStopBits,
            ScaleHandshake = c.ScaleHandshake,
            ScaleReadTimeoutMs = c.ScaleReadTimeoutMs,
            ScaleWriteTimeoutMs = c.ScaleWriteTimeoutMs,
            ScaleReadIntervalMs = c.ScaleReadIntervalMs,
            ScaleTcpHost = c.ScaleTcpHost,
            ScaleTcpPort = c.ScaleTcpPort,
            ScaleParserProfileId = c.ScaleParserProfileId,
            ScaleAlignOkToken = c.ScaleAlignOkToken,
            ScaleAlignNotOkToken = c.ScaleAlignNotOkToken,
            ScannerMode = c.ScannerMode,
            ScannerBindIp = c.ScannerBindIp,
            ScannerHost = c.ScannerHost,
            ScannerPort = c.ScannerPort,
            ScannerEncoding = c.ScannerEncoding,
            ScannerDelimiter = c.ScannerDelimiter,
            ScannerFrameTimeoutMs = c.ScannerFrameTimeoutMs,
            ScannerMaxFrameLength = c.ScannerMaxFrameLength,
            GateCommandMode = c.GateCommandMode,
            GateTcpHost = c.GateTcpHost,
            GateTcpPort = c.GateTcpPort,
            GateConnectTimeoutMs = c.GateConnectTimeoutMs,
            GateAckTimeoutMs = c.GateAckTimeoutMs,
            GateOpenCommand = c.GateOpenCommand,
            GateCloseCommand = c.GateCloseCommand,
            GateOpenDelaySeconds = c.GateOpenDelaySeconds,
            GateAutoCloseSeconds = c.GateAutoCloseSeconds,
            AlignmentMode = c.AlignmentSensor.Mode,
            AlignmentFailSafe = c.AlignmentSensor.FailSafe,
            AlignmentRestApiBaseUrl = c.AlignmentSensor.RestApi.BaseUrl,
            AlignmentRestApiCheckPath = c.AlignmentSensor.RestApi.CheckPath,
            AlignmentRestApiTimeoutMs = c.AlignmentSensor.RestApi.TimeoutMs,
            AlignmentRestApiUsername = c.AlignmentSensor.RestApi.Username,
            AlignmentRestApiPassword = c.AlignmentSensor.RestApi.Password,
            AlignmentDeviceId = c.AlignmentSensor.DeviceId,
            AlignmentWbmsBaseUrl = c.AlignmentSensor.WbmsBaseUrl,
            AlignmentWbmsStartPath = c.AlignmentSensor.WbmsStartPath,
            AlignmentWbmsStopPath = c.AlignmentSensor.WbmsStopPath,
            AlignmentLmsStopPath = WbmsSensorUrl.LmsStopPath(c.AlignmentSensor.LmsStopPath),

            // LPR
            PlateEnabled = c.PlateRecognizer.Enabled,
            PlateSnapshotUrl = c.PlateRecognizer.SnapshotUrl,
            PlateTimeoutMs = c.PlateRecognizer.TimeoutMs,
            PlateFailSafe = c.PlateRecognizer.FailSafe,
            PlateAppliesTo = c.PlateRecognizer.AppliesTo,
            PlateMinConfidencePct = c.PlateRecognizer.MinConfidencePct,
            PlateMaxRetry = c.PlateRecognizer.MaxRetry
        };

        // Each Add fires the Printers handler, so loading N printers re-pushes dependencies into
        // the whole list N times.
        foreach (var p in c.Printers)
            vm.Printers.Add(PrinterEditorViewModel.FromConfig(p));

        // Each added rule revalidates the list, so duplicate combinations already in the saved
        // config are flagged and warned about during load.
        foreach (var r in c.PrintRouting.Rules)
            vm.PrintRoutingRules.Add(PrintRoutingRuleEditorViewModel.FromConfig(r));

        // Populate the printer-id pool before the rule combos render so their
        // SelectedItem binding matches an entry in ItemsSource on first paint.
        vm.SyncPrinterIdOptions();
        // Runs after all saved rules are loaded and the printer-id pool is synced.
        vm.SeedPrintRoutingRules();

        return vm;
    }
}
