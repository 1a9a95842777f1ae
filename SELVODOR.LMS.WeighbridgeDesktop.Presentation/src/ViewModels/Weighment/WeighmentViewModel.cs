/*
 * Holds the observable state of a truck-weighing screen and wires weighbridge hardware into it.
 * The constructor stores the injected services and copies the bridge settings. It resolves an
 * alignment-sensor id and subscribes to scale, gate, scanner and line-sensor events, and each
 * handler posts its change through the UI dispatcher before setting an observable property. After
 * construction, a background refresh waits 1.5 seconds, re-reads each device's connected flag and
 * then asks the API whether the alignment sensor is enabled. Status pushes from the optional
 * sensor stream also update IsSensorEnabled once they pass the id and warehouse filters. Computed
 * properties derive indicator visibility, plate-verdict flags and grid row and column positions
 * from these fields.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using Refit;
using System.Net.Http;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

/// <summary>
/// The core weighment screen: reads the truck plan via a scanned/keyed pass
/// code, then drives the weighbridge service — live scale weight, stability-
/// gated weigh-in / weigh-out / adjust, and barrier hand-off when a
/// downstream gate is present.
/// </summary>
public sealed partial class WeighmentViewModel : ObservableObject
{
    /// <summary>
    /// The weight handler reads IsStable from this reader, alongside each WeightChanged value.
    /// </summary>
    private readonly IScaleReader _scale;
    private readonly IWeighbridgeApiClient _api;
    /// <summary>
    /// Empty when no alignment sensor is configured or its mode is None. An empty id turns off both
    /// the stream subscription and the API status refresh, so IsSensorEnabled keeps its
    /// config-derived value.
    /// </summary>
    private readonly string _lmsSensorId;
    /// <summary>
    /// Trimmed warehouse code, or null when the config value is blank. Null selects the API status
    /// overload without a warehouse and skips the warehouse filter on pushed statuses.
    /// </summary>
    private readonly string? _lmsSensorWarehouse;
    private readonly IBarrierGate _gate;
    private readonly INotificationService _notification;
    /// <summary>Dispatcher-backed marshaller — mutates observable state on the UI thread.</summary>
    private readonly IUiThreadDispatcher _uiThread;
    private readonly ILineSensorReader _lineSensor;
    private readonly IQrScanner _scanner;
    private readonly IPrinterRouter _printerRouter;
    private readonly IStabilitySensor? _stabilitySensor;
    private readonly IPlateBypassDialogService _plateBypass;
    private readonly ITareApprovalDialogService _tareApproval;
    private string? _tareApprovedBy;
    private readonly IActivityLog _activity;
    private readonly ISessionStore _session;
    private readonly ISupervisorApprovalDialogService? _supervisorApproval;
    private readonly IAllocationLimitDialogService? _allocationLimit;
    private const int AllocationLimitCode = 409;

    /// <summary>Title of the WB-OUT confirmation dialog.</summary>
    public const string WeighOutConfirmTitle = "Submit WB OUT";
    private string? _allocationApprovedBy;
    /// <summary>True when the current pass entry arrived via the scanner.</summary>
    private bool _passCameFromScanner;
    /// <summary>
    /// Falls back to TimeProvider.System when no clock is injected, so a test clock can be supplied
    /// instead.
    /// </summary>
    private readonly TimeProvider _clock;
    private bool _referenceClosed;
    private readonly IPlateAttemptStore _plateAttempts;
    private readonly GateArea _gateArea;
    /// <summary>
    /// Replaced by an empty collection when the constructor gets null, so this field is never null.
    /// </summary>
    private readonly IReadOnlyCollection<GateArea> _siteGateAreas;
    private readonly PlateRecognizerConfig _plateConfig;

    /// <summary>Plate capture was bypassed for the current entry.</summary>
    private bool _plateBypassed;

    /// <summary>Current plate entry was hand-typed.</summary>
    private bool _plateTypedByHand;

    private int _submitInFlight;
    private int _loadInFlight;
    private bool _formHeldBySubmit;
    private bool _wbInSubmitted;
    private string? _pendingEntryPassCode;
    private bool _isTruckLoose;
    private bool _isNcd;
    private bool _releasingAllowOut;
    private bool _finishingAdjust;
    private DateTime? _weighInAt;

    /// <summary>Set when this is a second pass for a plan already weighed in.</summary>
    [ObservableProperty] private bool _isSecondWeighIn;

    /// <summary>The bridge this session drives (from BridgeConfig).</summary>
    [ObservableProperty] private int _bridgeId;

    /// <summary>The weighbridge line (from BridgeConfig).</summary>
    [ObservableProperty] private Guid? _weighbridgeLineId;
    /// <summary>Displayed weighbridge name (from BridgeConfig).</summary>
    [ObservableProperty] private string _bridgeName = string.Empty;

    /// <summary>
    /// Whether the alignment sensor is enabled — set from the bridge config and
    /// refreshed from the sensor status service.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAlignmentCheckAvailable))]
    [NotifyPropertyChangedFor(nameof(ShowCentered))]
    [NotifyPropertyChangedFor(nameof(ShowNotCentered))]
    private bool _isSensorEnabled = true;

    [ObservableProperty] private bool _isScaleOnline;

    [ObservableProperty] private bool _isGateOnline;

    [ObservableProperty] private bool _isScannerOnline;

    [ObservableProperty] private bool _isSensorOnline;

    /// <summary>True when the line sensor reports the truck centered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCentered))]
    [NotifyPropertyChangedFor(nameof(ShowNotCentered))]
    private bool _isTruckCentered;
    /// <summary>
    /// Set once in the constructor from lineSensor.SupportsManualCheck. It has no setter, so it
    /// raises no change notification.
    /// </summary>
    public bool IsAlignmentCheckVisible { get; }

    /// <summary>
    /// Manual alignment check is offered only when the sensor is enabled.
    /// </summary>
    public bool IsAlignmentCheckAvailable => IsAlignmentCheckVisible && IsSensorEnabled;

    [ObservableProperty] private bool _isPrinterOnline;

    /// <summary>Bytes of the captured licence plate photo (may be null).</summary>
    [ObservableProperty] private byte[]? _platePhoto;
    [ObservableProperty] private bool _isPlateBusy;

    /// <summary>
    /// True when plate recognition is enabled and applies to the current operation mode.
    /// </summary>
    public bool IsPlateActive
        => _plateConfig.Enabled
           && OperationMode is { } m && m == _plateConfig.AppliesTo;

    /// <summary>
    /// Centered-on indicator — sensor enabled and truck positioned.
    /// </summary>
    public bool ShowCentered => IsSensorEnabled && IsTruckCentered;

    /// <summary>Centered-off indicator — sensor enabled, truck not yet centered.</summary>
    public bool ShowNotCentered => IsSensorEnabled && !IsTruckCentered;
    /// <summary>
    /// A null photo makes the comparison false, and so does an empty array. Only a photo with at
    /// least one byte counts.
    /// </summary>
    public bool HasPlatePhoto => PlatePhoto?.Length > 0;

    [ObservableProperty] private string _plateStatus = "";
    /// <summary>True when a plate was recognized.</summary>
    public bool HasRecognizedPlate => !string.IsNullOrWhiteSpace(RecognizedPlate);

    [ObservableProperty] private string _recognizedPlate = "";

    /// <summary>Last verdict from the camera: Valid/NotValid, or empty.</summary>
    [ObservableProperty] private string _plateVerdict = "";

    /// <summary>Placeholder shown while no plate is recognized and no read is in progress.</summary>
    public bool ShowPlatePlaceholder => !HasRecognizedPlate && !IsPlateBusy;
    /// <summary>
    /// The comparison ignores case, so "valid" also matches. An empty verdict makes both this and
    /// PlateIsNotValid false.
    /// </summary>
    public bool PlateIsValid =>
        string.Equals(PlateVerdict, "Valid", StringComparison.OrdinalIgnoreCase);
    public bool PlateIsNotValid =>
        string.Equals(PlateVerdict, "NotValid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Group name unique to each bridge id. For example, BridgeId 3 gives "WeighStage-3".
    /// </summary>
    public string WeighStageGroup => $"WeighStage-{BridgeId}";
    [ObservableProperty] private OperationMode? _operationMode;
    [ObservableProperty] private WeighStage? _weighStage;
    private readonly WeighStageSelection _stageSelection;

    [ObservableProperty] private WeighingMode _weighingMode;

    /// <summary>Live weight from the scale device.</summary>
    [ObservableProperty] private decimal _liveWeightKg;

    /// <summary>Whether the scale reports a stable weight.</summary>
    [ObservableProperty] private bool _scaleStable;

    [ObservableProperty] private decimal _emptyWeightKg;

    [ObservableProperty] private DateTime? _emptyWeightAt;

    [ObservableProperty] private decimal _fullWeightKg;

    [ObservableProperty] private DateTime? _fullWeightAt;

    [ObservableProperty] private decimal _netWeightKg;

    [ObservableProperty] private DateTime? _weighingDate;
    [ObservableProperty] private string _entryPassCode = string.Empty;
    [ObservableProperty] private string _weighingNumber = string.Empty;

    /// <summary>Trailer/container number scanned from the pass code.</summary>
    [ObservableProperty] private string _truckContainerNo = string.Empty;
    /// <summary>SJ (External) scanned from the pass code.</summary>
    [ObservableProperty] private string _sjExternal = string.Empty;

    /// <summary>Driver name scanned from the pass code.</summary>
    [ObservableProperty] private string _driverName = string.Empty;
    [ObservableProperty] private string _tallyOfficer = string.Empty;
    [ObservableProperty] private string _weighbridgeOfficer = string.Empty;

    /// <summary>Vessel scanned from the pass code.</summary>
    [ObservableProperty] private string _vessel = string.Empty;
    [ObservableProperty] private string _project = string.Empty;
    [ObservableProperty] private string _palka = string.Empty;
    [ObservableProperty] private string _cargoOwner = string.Empty;
    [ObservableProperty] private string _itemProduct = string.Empty;
    [ObservableProperty] private string _transporter = string.Empty;
    [ObservableProperty] private string _warehouse = string.Empty;
    [ObservableProperty] private string _storage = string.Empty;
    private string _warehouseCode = string.Empty;

    private string Storage_PlannedCode { get; set; } = string.Empty;

    private string Location_PlannedCode { get; set; } = string.Empty;
    [ObservableProperty] private string _location = string.Empty;
    private string _productCode = string.Empty;
    public ObservableCollection<StorageOptionDto> StorageOptions { get; } = new();
    public ObservableCollection<LoadingPointOptionDto> LocationOptions { get; } = new();
    [ObservableProperty] private StorageOptionDto? _selectedStorage;
    [ObservableProperty] private LoadingPointOptionDto? _selectedLocation;
    [ObservableProperty] private bool _isLoadingOptions;
    [ObservableProperty] private string _storageWarning = string.Empty;
    private string _storageFromRefDocs = string.Empty;
    public ObservableCollection<UomOptionDto> PackagingOptions { get; } = new();
    private string _consigneeDestination = string.Empty;

    /// <summary>Ship-To scanned / derived from the plan.</summary>
    [ObservableProperty] private string _shipTo = string.Empty;
    [ObservableProperty] private string _destination = string.Empty;

    /// <summary>SalesOrderNo scanned from the pass code.</summary>
    private string _salesOrderNo = string.Empty;
    private string _qrEncryptedWeighingNo = string.Empty;
    /// <summary>RefDocNo scanned from the pass code.</summary>
    [ObservableProperty] private string _refDoc = string.Empty;
    /// <summary>
    /// Reference documents on the plan.
    /// </summary>
    public ObservableCollection<RefDocItemViewModel> RefDocItems { get; } = new();
    private string _tareHistoryPlate = string.Empty;
    private string _docNo = string.Empty;
    private string _deliveryNo = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    public ObservableCollection<string> AddressOptions { get; } = new();
    [ObservableProperty] private string? _selectedAddress;
    [ObservableProperty] private string _sealNumber = string.Empty;
    [ObservableProperty] private bool _isSampling10Bags;
    public ObservableCollection<OtpEntry> SamplingBags { get; } = CreateBoxes();
    public ObservableCollection<OtpEntry> SealNumbers { get; } = CreateBoxes();
    [ObservableProperty] private bool _isProRate;
    [ObservableProperty] private bool _isTemporary;
    [ObservableProperty] private bool _hasSealNumber;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpectedWeightKg))]
    [NotifyPropertyChangedFor(nameof(MaxAllowedWeightKg))]
    [NotifyPropertyChangedFor(nameof(PackagingSummary))]
    private decimal _amount;
    [ObservableProperty] private string _remarks = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Packaging))]
    [NotifyPropertyChangedFor(nameof(ExpectedWeightKg))]
    [NotifyPropertyChangedFor(nameof(MaxAllowedWeightKg))]
    [NotifyPropertyChangedFor(nameof(PackagingSummary))]
    private UomOptionDto? _selectedPackaging;
    private Task<TareHistoryDto?>? _tareHistoryAhead;
    private bool _loyaltyQrEligible;
    private decimal? _targetWeightKg;
    [ObservableProperty] private bool _isColumnsLayout;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// A change here makes CaptureWeightCommand re-check whether it can run.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CaptureWeightCommand))]
    private bool _hasActivePlan;
    [ObservableProperty] private Guid? _activeTransactionId;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isStatusError;
    [ObservableProperty] private bool _hasStatusMessage;
    [ObservableProperty] private string _weighStageLabel = string.Empty;
    [ObservableProperty] private bool _hasWeighStage;
    /// <summary>
    /// A change here raises notifications for CanSubmit and SubmitLabel, which are derived from
    /// this flag.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSubmit), nameof(SubmitLabel))]
    private bool _isSubmitting;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSubmit))]
    private bool _isLoadingDetails;

    private string _lastScannedCode = string.Empty;
    private DateTime _lastScannedAt = DateTime.MinValue;

    private string _gatePassCode = string.Empty;
    private DateTime _gatePassAt = DateTime.MinValue;

    private string _plateBypassBy = string.Empty;

    /// <summary>
    /// Starts as an already completed task, so awaiting it before any reset has been assigned
    /// returns at once.
    /// </summary>
    private Task _sensorReset = Task.CompletedTask;

    /// <summary>
    /// Empty while there is no pass code. Otherwise the key combines the pass code with "IN" before
    /// the WB-IN submit and "OUT" after it. Plate attempts are therefore counted separately for
    /// each direction of the same pass.
    /// </summary>
    private string PlateAttemptKey =>
        !string.IsNullOrWhiteSpace(EntryPassCode)
            ? IPlateAttemptStore.BuildKey(EntryPassCode, _wbInSubmitted ? "OUT" : "IN")
            : string.Empty;

    /// <summary>
    /// Read from the attempt store each time it is accessed, so it reflects the count the store
    /// holds for the current key. Nothing is cached here.
    /// </summary>
    private int PlateAttemptsUsed => _plateAttempts.GetUsed(PlateAttemptKey);

    /// <summary>
    /// The last seven parameters are optional. The services among them may be null, the stage
    /// selection defaults to Auto, gate areas become empty and the clock becomes the system clock.
    /// Every required service is stored before any event subscription is made.
    /// </summary>
    public WeighmentViewModel(
        BridgeConfig bridgeConfig,
        IScaleReader scale,
        IWeighbridgeApiClient api,
        IBarrierGate gate,
        INotificationService notification,
        IUiThreadDispatcher uiThread,
        ILineSensorReader lineSensor,
        IQrScanner scanner,
        IPrinterRouter printerRouter,
        IPlateBypassDialogService plateBypass,
        IPlateAttemptStore plateAttempts,
        ITareApprovalDialogService tareApproval,
        IActivityLog activity,
        ISessionStore session,
        ISupervisorApprovalDialogService? supervisorApproval = null,
        IAllocationLimitDialogService? allocationLimit = null,
        IStabilitySensor? stabilitySensor = null,
        WeighStageSelection stageSelection = WeighStageSelection.Auto,
        IReadOnlyCollection<GateArea>? siteGateAreas = null,
        ISensorStatusStream? sensorStream = null,
        TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _siteGateAreas = siteGateAreas ?? [];
        _stageSelection = stageSelection;
        _allocationLimit = allocationLimit;
        _stabilitySensor = stabilitySensor;
        _scale = scale;
        _api = api;
        _gate = gate;
        _notification = notification;
        _uiThread = uiThread;
        _lineSensor = lineSensor;
        _scanner = scanner;
        _printerRouter = printerRouter;
        _plateBypass = plateBypass;
        _plateAttempts = plateAttempts;
        _tareApproval = tareApproval;
        _activity = activity;
        _session = session;
        _supervisorApproval = supervisorApproval;
        _gateArea = bridgeConfig.GateArea;
        _plateConfig = bridgeConfig.PlateRecognizer;
        BridgeId = bridgeConfig.BridgeId;
        WeighbridgeLineId = bridgeConfig.LineId;
        BridgeName = bridgeConfig.BridgeName;
        // Taken from the line sensor once, at construction.
        IsAlignmentCheckVisible = lineSensor.SupportsManualCheck;

        // Mode is read with a null-conditional. A missing AlignmentSensor gives a null mode, and
        // null != None is true, so the explicit not-null check is what keeps a missing sensor
        // config inactive.
        var mode = bridgeConfig.AlignmentSensor?.Mode;
        var alignmentActive = bridgeConfig.AlignmentSensor is not null && mode != AlignmentSensorMode.None;
        // The id is built from the configured device id, the gate area's enum name, the warehouse
        // code and the line number. It is only computed when the sensor is active.
        _lmsSensorId = alignmentActive
            ? WbmsSensorUrl.ResolveSensorId(
                bridgeConfig.AlignmentSensor?.DeviceId,
                bridgeConfig.GateArea.ToString(),
                bridgeConfig.WarehouseCode,
                bridgeConfig.LineNo)
            : string.Empty;
        _lmsSensorWarehouse = string.IsNullOrWhiteSpace(bridgeConfig.WarehouseCode)
            ? null
            : bridgeConfig.WarehouseCode.Trim();
        // Initial enabled state comes from config. A later API refresh or stream push can
        // overwrite it.
        IsSensorEnabled = alignmentActive;

        // Status is watched only for a resolved sensor id. WatchAsync is started without awaiting,
        // so construction does not block on it.
        if (sensorStream is not null && _lmsSensorId.Length > 0)
        {
            sensorStream.SensorChanged += OnSensorChanged;
            sensorStream.WatchAsync([_lmsSensorId]);
        }

        // LiveWeightKg and ScaleStable are set in one posted action, so the UI sees both change
        // together. IsStable is read when the action runs on the UI thread, not when the event
        // fired.
        _scale.WeightChanged += (_, w) => _uiThread.Post(() =>
        {
            LiveWeightKg = w;
            ScaleStable = _scale.IsStable;
        });

        _scale.ConnectionStateChanged += (_, connected) =>
            _uiThread.Post(() => IsScaleOnline = connected);

        _gate.ConnectionStateChanged += (_, connected) =>
            _uiThread.Post(() => IsGateOnline = connected);

        // Each scanned code reaches OnCodeScanned on the UI thread, which keeps its form updates
        // off the scanner's thread.
        _scanner.CodeScanned += (_, code) => _uiThread.Post(() => OnCodeScanned(code));
        _scanner.ConnectionStateChanged += (_, connected) =>
            _uiThread.Post(() => IsScannerOnline = connected);

        // The centered and connected flags are seeded from the sensor's current state before its
        // events are hooked up.
        IsTruckCentered = _lineSensor.IsTruckCentered;
        IsSensorOnline = _lineSensor.IsConnected;
        _lineSensor.CenteredChanged += (_, centered) =>
            _uiThread.Post(() => IsTruckCentered = centered);
        _lineSensor.ConnectionStateChanged += (_, connected) =>
            _uiThread.Post(() => IsSensorOnline = connected);

        // These flags are seeded synchronously from each device, so the indicators start with the
        // device's current state before any connection event arrives.
        IsScaleOnline = _scale.IsConnected;
        IsGateOnline = _gate.IsConnected;
        IsScannerOnline = _scanner.IsConnected;
        IsSensorOnline = _lineSensor.IsConnected;

        // Runs in the background and is not awaited. The constructor returns before the delayed
        // refresh happens.
        _ = RefreshHardwareStatusAsync();
    }

    /// <summary>
    /// Waits 1500 ms, then posts a re-read of the four device connected flags to the UI thread. It
    /// then queries whether the alignment sensor is enabled, so startup shows fresh device state
    /// without blocking construction.
    /// </summary>
    private async Task RefreshHardwareStatusAsync()
    {
        await Task.Delay(1500);
        _uiThread.Post(() =>
        {
            IsScaleOnline = _scale.IsConnected;
            IsGateOnline = _gate.IsConnected;
            IsScannerOnline = _scanner.IsConnected;
            IsSensorOnline = _lineSensor.IsConnected;
        });
        await RefreshSensorEnabledAsync();
    }

    /// <summary>
    /// The sensor ids are compared after trimming and ignoring case. A null SensorId never matches,
    /// because a handler exists only for a non-empty id. The warehouse filter applies only when
    /// both the configured and the pushed warehouse are non-blank. For example, configured "WH1"
    /// accepts a push with " wh1 " or a blank warehouse but ignores one with "WH2".
    /// </summary>
    private void OnSensorChanged(object? sender, SensorStatusDto sensor)
    {
        if (!string.Equals(sensor.SensorId?.Trim(), _lmsSensorId, StringComparison.OrdinalIgnoreCase))
            return;
        if (_lmsSensorWarehouse is not null
            && !string.IsNullOrWhiteSpace(sensor.WarehouseCode)
            && !string.Equals(sensor.WarehouseCode.Trim(), _lmsSensorWarehouse, StringComparison.OrdinalIgnoreCase))
            return;

        _uiThread.Post(() => IsSensorEnabled = sensor.IsEnable);
    }

    /// <summary>
    /// Does nothing without a sensor id. Otherwise it calls the warehouse-specific API overload
    /// when a warehouse is configured. A null result leaves IsSensorEnabled unchanged, and so does
    /// any exception, because the catch swallows it.
    /// </summary>
    private async Task RefreshSensorEnabledAsync(CancellationToken ct = default)
    {
        if (_lmsSensorId.Length == 0)
            return;
        try
        {
            var sensor = _lmsSensorWarehouse is not null
                ? await _api.GetSensorStatusAsync(_lmsSensorId, _lmsSensorWarehouse, ct)
                : await _api.GetSensorStatusAsync(_lmsSensorId, ct);
            if (sensor is not null)
                _uiThread.Post(() => IsSensorEnabled = sensor.IsEnable);
        }
        catch
        {
        }
    }

    // --- form sizing ---

    /// <summary>
    /// Span of the detail fields.
    /// </summary>
    public int DetailFieldSpan => 1;

    /// <summary>Grid row of the vessel block.</summary>
    public int VesselRow => 12;

    /// <summary>
    /// Project / cargo owner / item rows follow the vessel row.
    /// </summary>
    public int ProjectRow => VesselRow + 2;
    /// <summary>
    /// Each row steps by 2 from VesselRow 12, giving project 14, cargo owner 16 and item product
    /// 18.
    /// </summary>
    public int CargoOwnerRow => VesselRow + 4;
    public int ItemProductRow => VesselRow + 6;
    /// <summary>
    /// Outbound places the tally officer at row 22, and every other mode, null included, at row 14.
    /// The weighbridge officer row therefore follows at 24 or 16.
    /// </summary>
    public int TallyOfficerRow => OperationMode == SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode.Outbound ? 22 : 14;
    public int WeighbridgeOfficerRow => TallyOfficerRow + 2;
    /// <summary>
    /// Returns 0 outside the columns layout. In the columns layout, Outbound gives the transporter
    /// its own row 26. Other modes share ItemProductRow 18, using label column 3 and field column 4
    /// instead of columns 0 and 1.
    /// </summary>
    public int TransporterRow => IsColumnsLayout ? (TransporterOwnRow ? 26 : ItemProductRow) : 0;
    public bool TransporterOwnRow => IsColumnsLayout && OperationMode == SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode.Outbound;
    public int TransporterLabelColumn => TransporterOwnRow ? 0 : 3;
    public int TransporterFieldColumn => TransporterOwnRow ? 1 : 4;
}
