/*
 * Drives the weigh-in step of a two-phase detach flow: it follows the live scale of the selected
 * bridge, lets the operator lock a stable reading, and posts it as a Phase 1 gross weight or a
 * Phase 2 tow-head tare. Choosing a bridge subscribes to that bridge's scale, and the scale events
 * are posted to the UI thread to update the live weight, stability and online state. Phase 1 needs
 * an entry pass plan loaded through LoadPlanAsync before it can be submitted, and Phase 2 does
 * not. SubmitAsync routes to the phase-specific method, which calls the API, prints an arrival
 * slip and clears the form only on success. Two Interlocked flags stop a load or a submit from
 * overlapping itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.SpecialCase;

public sealed partial class WeighInViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Phase1 captures truck head plus container plus cargo, and Phase2 captures the truck head
    /// tare, as CapturedWeightLabel shows.
    /// </summary>
    public enum DetachPhase { Phase1, Phase2 }

    private readonly IWeighbridgeApiClient _api;
    private readonly IBridgeService _bridgeService;
    private readonly INotificationService _notification;
    private readonly IUiThreadDispatcher _uiThread;
    private readonly ILogger<WeighInViewModel> _logger;
    private readonly IPrinterRouter _printer;

    /// <summary>
    /// The scale this view model is subscribed to; null when no bridge is selected or the bridge
    /// has no scale.
    /// </summary>
    private IScaleReader? _currentScale;
    /// <summary>
    /// The handler delegates are kept so the same instances can be removed from the scale events
    /// when the bridge changes.
    /// </summary>
    private EventHandler<decimal>? _scaleWeightHandler;
    private EventHandler<bool>? _scaleConnectionHandler;
    /// <summary>
    /// Each flag is 0 when idle and 1 while its operation runs, and it is claimed with
    /// Interlocked.CompareExchange.
    /// </summary>
    private int _submitInFlight;
    private int _loadInFlight;

    public WeighInViewModel(
        IWeighbridgeApiClient api,
        IBridgeService bridgeService,
        INotificationService notification,
        IUiThreadDispatcher uiThread,
        ILogger<WeighInViewModel> logger,
        IPrinterRouter printer)
    {
        // All services are assigned before SelectedBridge is set below, because that setter runs
        // OnSelectedBridgeChanged, which uses _bridgeService and _uiThread.
        _api = api;
        _bridgeService = bridgeService;
        _notification = notification;
        _uiThread = uiThread;
        _logger = logger;
        _printer = printer;

        // The bridge list is read once at construction; when it is empty no bridge is selected and
        // no scale is subscribed.
        Bridges = bridgeService.Bridges;

        if (Bridges.Count > 0)
            SelectedBridge = Bridges[0];
    }

    // Phase selection — changing phase clears plan state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPhase1), nameof(IsPhase2), nameof(CapturedWeightLabel))]
    private DetachPhase _selectedPhase = DetachPhase.Phase1;

    public bool IsPhase1 => SelectedPhase == DetachPhase.Phase1;
    public bool IsPhase2 => SelectedPhase == DetachPhase.Phase2;

    public string CapturedWeightLabel => SelectedPhase == DetachPhase.Phase1
        ? "Truck Head + Container + Cargo"
        : "Truck Head Tare";

    /// <summary>
    /// Switching phase drops the loaded plan and the status, so a Phase 1 plan cannot leak into a
    /// Phase 2 submit; the captured weight and typed fields are kept.
    /// </summary>
    partial void OnSelectedPhaseChanged(DetachPhase value) => ClearPhaseSpecificFields();

    // Bridge
    [ObservableProperty]
    private BridgeOption? _selectedBridge;

    public IReadOnlyList<BridgeOption> Bridges { get; }

    /// <summary>
    /// Detaches the previous scale before attaching the next, so an old scale stops updating the
    /// live fields after a switch.
    /// </summary>
    partial void OnSelectedBridgeChanged(BridgeOption? oldValue, BridgeOption? newValue)
    {
        if (_currentScale is not null)
        {
            if (_scaleWeightHandler is not null)
            {
                _currentScale.WeightChanged -= _scaleWeightHandler;
                _scaleWeightHandler = null;
            }

            if (_scaleConnectionHandler is not null)
            {
                _currentScale.ConnectionStateChanged -= _scaleConnectionHandler;
                _scaleConnectionHandler = null;
            }

            _currentScale = null;
        }

        // The captured weight belongs to the old bridge, so it is reset; the generated setter also
        // re-evaluates SubmitCommand, which then disables it.
        CapturedWeightKg = 0;
        CapturedAtUtc    = null;

        if (newValue is null) return;

        // GetScale may return null, and the view model then stays detached until
        // OnNavigatedToAsync retries.
        _currentScale = _bridgeService.GetScale(newValue.BridgeId);
        if (_currentScale is null) return;

        // A local copy is captured so a posted callback can tell whether its scale is still
        // current when it finally runs on the UI thread.
        var scale = _currentScale;
        _scaleWeightHandler = (_, w) => _uiThread.Post(() =>
        {
            // Drops late readings that an old scale queued before the bridge switched.
            if (!ReferenceEquals(_currentScale, scale)) return;
            LiveWeightKg = w;
            ScaleStable = scale.IsStable;
        });
        _scaleConnectionHandler = (_, connected) => _uiThread.Post(() => IsScaleOnline = connected);

        _currentScale.WeightChanged += _scaleWeightHandler;
        _currentScale.ConnectionStateChanged += _scaleConnectionHandler;

        // Seeds the online and stable state from the scale now, without waiting for an event; the
        // live weight reads 0 until the first WeightChanged arrives.
        IsScaleOnline = _currentScale.IsConnected;
        LiveWeightKg  = 0;
        ScaleStable   = _currentScale.IsStable;
    }

    // INavigationAware — start refreshing when this VM becomes visible.
    public Task OnNavigatedToAsync()
    {
        // Retries the subscription when a bridge is selected but no scale is attached, for example
        // when GetScale returned null earlier; oldValue is not used by the handler, so passing
        // null is harmless.
        if (SelectedBridge is not null && _currentScale is null)
            OnSelectedBridgeChanged(null, SelectedBridge);
        return Task.CompletedTask;
    }

    // Entry pass lookup
    [ObservableProperty]
    private string _entryPassCode = string.Empty;

    [ObservableProperty]
    private bool _hasPlanLoaded;

    [ObservableProperty]
    private string _loadedWeighingNumber = string.Empty;

    [ObservableProperty]
    private string _loadedCargoOwner = string.Empty;

    [ObservableProperty]
    private string _loadedItemProduct = string.Empty;

    [ObservableProperty]
    private string _loadedTransporter = string.Empty;

    [ObservableProperty]
    private string _loadedDriverName = string.Empty;

    [ObservableProperty]
    private string _loadedVessel = string.Empty;

    // Backs the Warehouse / Destination fields.
    [ObservableProperty]
    private string _loadedStorage = string.Empty;

    [ObservableProperty]
    private string _loadedLocation = string.Empty;

    /// <summary>
    /// These two plan values are plain fields, not bound properties, because only the printed slip
    /// uses them.
    /// </summary>
    private string _loadedItrNo = string.Empty;
    private string _loadedProductCode = string.Empty;

    // Live scale readings — decoupled from CapturedWeightKg
    [ObservableProperty]
    private decimal _liveWeightKg;

    [ObservableProperty]
    private bool _scaleStable;

    [ObservableProperty]
    private bool _isScaleOnline;

    // Captured stable reading, locked to weighbridge
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(HasCapturedWeight))]
    private decimal _capturedWeightKg;

    /// <summary>
    /// UTC time of the capture; it is sent as WeightCapturedAt and printed on the slip, and a null
    /// falls back to the current time in both.
    /// </summary>
    [ObservableProperty]
    private DateTime? _capturedAtUtc;

    // Data report section
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContainerNo))]
    private string _containerNo = string.Empty;

    public bool HasContainerNo => !string.IsNullOrWhiteSpace(ContainerNo);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTowHead))]
    private string _truckPlateNumber = string.Empty;

    public bool HasTowHead => !string.IsNullOrWhiteSpace(TruckPlateNumber);

    [ObservableProperty]
    private string _driverName = string.Empty;

    [ObservableProperty]
    private string _remarks = string.Empty;

    public bool HasCapturedWeight => CapturedWeightKg > 0;

    // State
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isStatusError;

    [ObservableProperty]
    private bool _hasStatusMessage;

    /// <summary>
    /// Keeps HasStatusMessage in step, so setting StatusMessage to empty hides the status area.
    /// </summary>
    partial void OnStatusMessageChanged(string value)
        => HasStatusMessage = !string.IsNullOrEmpty(value);

    // Commands
    [RelayCommand]
    private async Task LoadPlanAsync()
    {
        // A blank code is ignored silently, with no status message.
        if (string.IsNullOrWhiteSpace(EntryPassCode)) return;
        // A second press while a lookup is running returns at once instead of starting a parallel
        // request.
        if (Interlocked.CompareExchange(ref _loadInFlight, 1, 0) != 0) return;

        IsLoading        = true;
        StatusMessage    = "Loading entry pass…";
        IsStatusError    = false;
        // Cleared up front so a failed or missing lookup leaves Phase 1 submission blocked, not
        // bound to a stale plan.
        HasPlanLoaded    = false;

        try
        {
            var plan = await _api.GetPlanByEntryPassAsync(EntryPassCode);
            // A null result means the pass was not found; the return still passes through the
            // finally block, which clears the flag.
            if (plan is null)
            {
                StatusMessage = $"Entry pass '{EntryPassCode}' not found.";
                IsStatusError = true;
                return;
            }

            LoadedWeighingNumber = plan.WeighingNumber;
            _loadedItrNo         = plan.ReferenceCode;
            _loadedProductCode   = plan.ProductCode;
            LoadedCargoOwner     = plan.CargoOwner;
            LoadedItemProduct    = plan.ItemProduct;
            LoadedTransporter    = plan.Transporter;
            LoadedDriverName     = plan.DriverName;
            LoadedVessel         = plan.Vessel;
            LoadedStorage        = plan.Storage;
            LoadedLocation       = plan.Location;

            // The plan's driver name fills the field only when the operator has not typed one, so
            // manual input wins.
            if (string.IsNullOrWhiteSpace(DriverName))
                DriverName = plan.DriverName;

            HasPlanLoaded = true;
            StatusMessage = $"Entry pass loaded: {EntryPassCode}";
            IsStatusError = false;
        }
        catch (Exception ex)
        {
            // Any API failure shows in the status line and as an error notification; HasPlanLoaded
            // stays false.
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
        finally
        {
            IsLoading = false;
            // Released in finally so an exception cannot leave loading locked for good.
            Interlocked.Exchange(ref _loadInFlight, 0);
        }
    }

    [RelayCommand]
    private void CaptureWeight()
    {
        // A reading is captured only when the scale reports stable and the live weight is above
        // zero.
        if (!ScaleStable)
        {
            _notification.ShowWarning("Scale is not stable — please wait for a stable reading.");
            return;
        }

        if (LiveWeightKg <= 0)
        {
            _notification.ShowWarning("Live weight is zero — is the scale connected?");
            return;
        }

        // Copies the live value, so later scale movement does not change what is submitted; for
        // example, a stable 32450 becomes the captured weight and the status reads "Weight
        // captured: 32,450 kg" in a culture that groups with commas.
        CapturedWeightKg = LiveWeightKg;
        CapturedAtUtc    = DateTime.UtcNow;
        StatusMessage    = $"Weight captured: {CapturedWeightKg:N0} kg";
        IsStatusError    = false;
    }

    /// <summary>
    /// Submission is allowed only after a positive weight is captured; ClearForm and a bridge
    /// change disable it again by zeroing the weight.
    /// </summary>
    private bool CanSubmit() => CapturedWeightKg > 0;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        // Overlapping phase submit would double-post a weighment.
        if (Interlocked.CompareExchange(ref _submitInFlight, 1, 0) != 0) return;

        IsLoading = true;
        try
        {
            // The phase at the moment of submit decides which API call and which slip type are
            // used.
            if (SelectedPhase == DetachPhase.Phase1)
                await SubmitPhase1InAsync();
            else
                await SubmitPhase2InAsync();
        }
        finally
        {
            IsLoading = false;
            Interlocked.Exchange(ref _submitInFlight, 0);
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure with an error notification; the caller's
    /// finally block still releases the submit flag.
    /// </summary>
    private async Task SubmitPhase1InAsync()
    {
        if (!HasPlanLoaded)
        {
            _notification.ShowError("Please load the entry pass plan first (press Enter or the search button).");
            return;
        }

        if (string.IsNullOrWhiteSpace(ContainerNo))
        {
            _notification.ShowError("Container number is required.");
            return;
        }

        if (string.IsNullOrWhiteSpace(TruckPlateNumber))
        {
            _notification.ShowError("Tow head plate is required.");
            return;
        }

        if (SelectedBridge is null)
        {
            _notification.ShowError("Please select a bridge.");
            return;
        }

        try
        {
            // Blank driver name and remarks are sent as null, not as empty strings.
            var result = await _api.SubmitDetachPhase1WeighInAsync(new DetachPhase1WeighInRequest
            {
                EntryPassCode        = EntryPassCode,
                ContainerNo          = ContainerNo,
                TruckPlateNumber     = TruckPlateNumber,
                DriverName           = string.IsNullOrWhiteSpace(DriverName) ? null : DriverName,
                BridgeId             = SelectedBridge.BridgeId,
                WeighbridgeLineId    = SelectedBridge.LineId,
                Weight               = CapturedWeightKg,
                WeightCapturedAt     = CapturedAtUtc ?? DateTime.UtcNow,
                Remarks              = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks,
                References           = [],
            });

            _logger.LogInformation(
                "Detach Phase-1 WB IN submitted | WeighingNumber={Number} | Container={Container} | Bruto={Bruto}",
                result.WeighingNumber, ContainerNo, CapturedWeightKg);

            _notification.ShowSuccess(
                $"Phase-1 WB IN recorded successfully.\n\n" +
                $"Weighing No. : {result.WeighingNumber}\n" +
                $"Container    : {ContainerNo}\n" +
                $"Gross Weight : {CapturedWeightKg:N0} kg\n\n" +
                $"Truck may proceed to unloading.\n" +
                $"Return to WB OUT when the head is ready to leave.");

            // Printing runs after the weighment is saved and catches its own errors, so a print
            // failure never undoes or repeats the submit.
            await PrintDetachInSlipAsync(PrintDocType.DetachPhase1In, result.WeighingNumber);

            // The form is cleared only on success; on failure the entered data stays so the
            // operator can retry.
            ClearForm();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Phase 2 needs neither a loaded plan nor a container number, and its request carries no entry
    /// pass or weighbridge line.
    /// </summary>
    private async Task SubmitPhase2InAsync()
    {
        if (string.IsNullOrWhiteSpace(TruckPlateNumber))
        {
            _notification.ShowError("Tow head plate is required.");
            return;
        }

        if (SelectedBridge is null)
        {
            _notification.ShowError("Please select a bridge.");
            return;
        }

        try
        {
            var result = await _api.SubmitDetachPhase2WeighInAsync(new DetachPhase2WeighInRequest
            {
                TruckPlateNumber  = TruckPlateNumber,
                DriverName        = string.IsNullOrWhiteSpace(DriverName) ? null : DriverName,
                BridgeId          = SelectedBridge.BridgeId,
                Weight            = CapturedWeightKg,
                WeightCapturedAt  = CapturedAtUtc ?? DateTime.UtcNow,
                Remarks           = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks,
            });

            _logger.LogInformation(
                "Detach Phase-2 WB IN submitted | TareLogId={Id} | TowHead={Plate} | HeadTare={Tare}",
                result.TareLogId, TruckPlateNumber, CapturedWeightKg);

            _notification.ShowSuccess(
                $"Phase-2 WB IN recorded successfully.\n\n" +
                $"Tow Head   : {TruckPlateNumber}\n" +
                $"Head Tare  : {CapturedWeightKg:N0} kg\n\n" +
                $"The container is recorded at WB OUT, when the\n" +
                $"head + empty container is ready to leave.");

            // TareLogId is the Phase-2 ledger row — the closest the UI has to a
            // WB IN number (the API returns no weighing number here).
            await PrintDetachInSlipAsync(PrintDocType.DetachPhase2In,
                result.TareLogId.ToString());

            // Phase 2 success also clears the whole form, including any plan still loaded.
            ClearForm();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
    }

    [RelayCommand]
    private void ClearForm()
    {
        EntryPassCode      = string.Empty;
        ContainerNo        = string.Empty;
        TruckPlateNumber   = string.Empty;
        DriverName         = string.Empty;
        Remarks            = string.Empty;
        ClearPhaseSpecificFields();
        CapturedWeightKg   = 0;
        CapturedAtUtc      = null;
        StatusMessage      = string.Empty;
        IsStatusError      = false;
    }

    /// <summary>
    /// Prints the detach arrival slip on the weigh-IN line.
    /// </summary>
    private async Task PrintDetachInSlipAsync(PrintDocType docType, string weighingNumber)
    {
        try
        {
            // The slip type decides which columns are filled: a Phase 1 slip carries the entry
            // pass, container and gross weight, while a Phase 2 slip leaves those empty and
            // carries the head tare.
            var isPhase1Doc = docType == PrintDocType.DetachPhase1In;
            // The slip shows the capture time, not the print time, when one exists.
            var printedAt   = CapturedAtUtc ?? DateTime.UtcNow;

            var data = new WeighmentSlipData
            {
                WeighingLine   = SelectedBridge?.BridgeName ?? string.Empty,
                EntryPassCode  = isPhase1Doc ? EntryPassCode : string.Empty,
                WeighingNumber = weighingNumber ?? string.Empty,

                // Narrative / context fields (same source as the container flow).
                Destination = LoadedLocation ?? string.Empty,
                Warehouse   = LoadedStorage ?? string.Empty,
                ItemProduct = LoadedItemProduct ?? string.Empty,
                ProductCode = _loadedProductCode,
                CargoOwner  = LoadedCargoOwner ?? string.Empty,
                Transporter = LoadedTransporter ?? string.Empty,
                Vessel      = LoadedVessel ?? string.Empty,

                // Truck head = the "2nd container" row in the company template.
                TruckContainerNo = TruckPlateNumber ?? string.Empty,

                Stage      = PrintStage.WbIn,
                PrintedAt  = printedAt,
                Detach = new DetachSlipInfo
                {
                    ItrNo                  = _loadedItrNo,
                    ContainerNo            = isPhase1Doc ? ContainerNo ?? string.Empty : string.Empty,
                    HeadPlate              = TruckPlateNumber ?? string.Empty,
                    Phase1GrossKg          = isPhase1Doc ? CapturedWeightKg : null,
                    Phase1GrossAt          = isPhase1Doc ? printedAt : null,
                    Phase2HeadTareKg       = isPhase1Doc ? null : CapturedWeightKg,
                    Phase2HeadTareAt       = isPhase1Doc ? null : printedAt,
                },
            };

            // Zero copies means nothing printed. HasRuleFor only tells apart "no rule matched"
            // and "every printer in the rule failed" for the log.
            var printed = await _printer.RouteAsync(data, docType);

            // A zero count is only logged as a warning, and the operator gets no notification for
            // it.
            if (printed == 0)
                _logger.LogWarning(
                    "Detach arrival slip produced no output for {DocType} — {Reason}.",
                    docType,
                    _printer.HasRuleFor(data)
                        ? "the rule matched but every printer in it failed"
                        : "no print routing rule matched");
        }
        catch (Exception ex)
        {
            // Exceptions from building or routing the slip are logged, and the operator is told
            // the weighing itself was saved.
            _logger.LogError(ex, "Failed to print detach arrival slip {DocType}", docType);
            _notification.ShowWarning($"Weighing saved, but printing failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears everything taken from the entry pass plan together with the status; the typed
    /// container, plate, driver, remarks and captured weight are left to ClearForm.
    /// </summary>
    private void ClearPhaseSpecificFields()
    {
        LoadedWeighingNumber = string.Empty;
        _loadedItrNo         = string.Empty;
        _loadedProductCode   = string.Empty;
        LoadedCargoOwner     = string.Empty;
        LoadedItemProduct    = string.Empty;
        LoadedTransporter    = string.Empty;
        LoadedDriverName     = string.Empty;
        LoadedVessel         = string.Empty;
        LoadedStorage        = string.Empty;
        LoadedLocation       = string.Empty;
        HasPlanLoaded        = false;
        StatusMessage        = string.Empty;
        IsStatusError        = false;
    }
}
