/*
 * Runs the weigh-out screen for the two phases of a detach weighing. It loads open detach
 * weighings from the API, filters them in memory by search text, and lets the operator capture a
 * stable reading from the scale of the selected bridge. A "Phase1" item submits the captured
 * weight as head tare. Any other kind needs a Phase-1 lookup by container number first, then
 * submits the captured head-plus-empty-container weight. After a successful submit it prints a
 * slip, clears the selection and reloads the list. The scale subscription follows SelectedBridge,
 * and choosing an item resets the captured weight and form fields.
 */
using System.Collections.ObjectModel;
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

public sealed partial class WeighOutViewModel : ObservableObject, INavigationAware
{
    private readonly IWeighbridgeApiClient _api;
    private readonly IBridgeService _bridgeService;
    private readonly INotificationService _notification;
    private readonly IUiThreadDispatcher _uiThread;
    private readonly IPrinterRouter _printer;
    private readonly ILogger<WeighOutViewModel> _logger;
    /// <summary>
    /// The scale currently subscribed to, kept with _scaleWeightHandler so that exact delegate can
    /// be removed when the bridge changes.
    /// </summary>
    private IScaleReader? _currentScale;
    private EventHandler<decimal>? _scaleWeightHandler;

    public WeighOutViewModel(IWeighbridgeApiClient api, IBridgeService bridgeService, INotificationService notification, IUiThreadDispatcher uiThread, IPrinterRouter printer, ILogger<WeighOutViewModel> logger)
    {
        _api = api;
        _bridgeService = bridgeService;
        _notification = notification;
        _uiThread = uiThread;
        _printer = printer;
        _logger = logger;
        // Bridges is taken once from the service; preselecting the first one runs
        // OnSelectedBridgeChanged and subscribes to its scale during construction.
        Bridges = bridgeService.Bridges;
        if (Bridges.Count > 0) SelectedBridge = Bridges[0];
    }

    public IReadOnlyList<BridgeOption> Bridges { get; }

    [ObservableProperty]
    private BridgeOption? _selectedBridge;

    partial void OnSelectedBridgeChanged(BridgeOption? oldValue, BridgeOption? newValue)
    {
        // Detaches the previous scale first so its weight events stop reaching this view model;
        // the captured weight is cleared because it was read on the previous bridge.
        if (_currentScale is not null && _scaleWeightHandler is not null)
        {
            _currentScale.WeightChanged -= _scaleWeightHandler;
            _scaleWeightHandler = null;
            _currentScale = null;
        }
        CapturedWeightKg = 0;
        CapturedAtUtc = null;
        if (newValue is null) return;
        _currentScale = _bridgeService.GetScale(newValue.BridgeId);
        if (_currentScale is null) return;
        // The handler keeps its own scale reference and, once on the UI thread, drops any update
        // queued before the bridge changed, because by then _currentScale points elsewhere;
        // stability is read from the scale at event time.
        var scale = _currentScale;
        _scaleWeightHandler = (_, w) => _uiThread.Post(() => { if (!ReferenceEquals(scale, _currentScale)) return; LiveWeightKg = w; ScaleStable = scale.IsStable; });
        _currentScale.WeightChanged += _scaleWeightHandler;
        // IsScaleOnline is set only here, from the connection state at subscription time, and
        // LiveWeightKg stays 0 until the first event arrives.
        IsScaleOnline = _currentScale.IsConnected;
        LiveWeightKg = 0;
        ScaleStable = _currentScale.IsStable;
    }

    // Search
    public bool HasSearch => !string.IsNullOrWhiteSpace(SearchText);

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// OpenItems is the visible, filtered copy that ApplyFilter rebuilds from _allItems, which
    /// holds the full list from the last load.
    /// </summary>
    public ObservableCollection<OpenDetachWeighingDto> OpenItems { get; } = new();

    private readonly List<OpenDetachWeighingDto> _allItems = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    // Phase-2 paired container
    public ObservableCollection<PairablePhase1ContainerDto> PairableContainers { get; } = new();

    [ObservableProperty]
    private string _phase2ContainerNo = string.Empty;

    /// <summary>
    /// Typing a different container number discards the earlier lookup, so a Phase-2 submit can't
    /// use Phase-1 weights from another container; clearing Phase1Lookup also disables
    /// SubmitCommand for Phase-2 items.
    /// </summary>
    partial void OnPhase2ContainerNoChanged(string value)
    {
        Phase1Lookup = null;
        Phase1LookupMessage = string.Empty;
        IsPhase1LookupError = false;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPhase1Selected), nameof(IsPhase2Selected), nameof(HasSelection), nameof(HasNoSelection), nameof(CapturedWeightLabel),
        nameof(Phase1GrossKg), nameof(Phase1HeadTareKg), nameof(Phase2HeadTareKg), nameof(Phase2CombinedKg), nameof(EmptyContainerKg), nameof(ContainerCargoKg), nameof(NetCargoKg))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private OpenDetachWeighingDto? _selectedItem;

    /// <summary>Convenience — selects a list row and populates Phase2ContainerNo for Phase-2 pairing.</summary>
    [ObservableProperty]
    private PairablePhase1ContainerDto? _selectedPairableContainer;

    /// <summary>
    /// Clearing the pick leaves the typed number untouched. Setting the number first clears any old
    /// lookup, and the command then fetches the new one without being awaited.
    /// </summary>
    partial void OnSelectedPairableContainerChanged(PairablePhase1ContainerDto? value)
    {
        if (value is null) return;
        Phase2ContainerNo = value.ContainerNo;
        LookupPhase1Command.Execute(null);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhase1Lookup), nameof(Phase1GrossKg), nameof(Phase1HeadTareKg), nameof(ContainerCargoKg), nameof(NetCargoKg))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private DetachPairLookupDto? _phase1Lookup;

    [ObservableProperty]
    private string _phase1LookupMessage = string.Empty;

    [ObservableProperty]
    private bool _isPhase1LookupError;

    // ── Live scale ───────────────────────────────────────────────────────
    [ObservableProperty] private decimal _liveWeightKg;
    [ObservableProperty] private bool _scaleStable;
    [ObservableProperty] private bool _isScaleOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Phase2CombinedKg), nameof(EmptyContainerKg), nameof(NetCargoKg))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private decimal _capturedWeightKg;

    [ObservableProperty]
    private DateTime? _capturedAtUtc;

    // Weigh-out fields
    [ObservableProperty]
    private string _truckPlateNumber = string.Empty;

    [ObservableProperty]
    private string _sealNumber = string.Empty;

    [ObservableProperty]
    private string _remarks = string.Empty;

    // Status
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isStatusError;
    [ObservableProperty] private bool _hasStatusMessage;
    partial void OnStatusMessageChanged(string value) => HasStatusMessage = !string.IsNullOrEmpty(value);

    public bool HasSelection => SelectedItem is not null;
    public bool HasNoSelection => SelectedItem is null;
    public bool IsPhase1Selected => SelectedItem?.Kind == "Phase1";
    public bool IsPhase2Selected => SelectedItem?.Kind == "Phase2";

    public string CapturedWeightLabel => SelectedItem?.Kind switch
    {
        "Phase1" => "Head Tare (Phase 1 WB OUT)",
        "Phase2" => "Head + Empty Container",
        _ => "Captured Weight"
    };

    public bool HasPhase1Lookup => Phase1Lookup is not null;
    public decimal Phase1GrossKg => Phase1Lookup?.Phase1GrossKg ?? 0m;
    public decimal Phase1HeadTareKg => Phase1Lookup?.Phase1HeadTareKg ?? 0m;
    /// <summary>
    /// Container plus cargo from Phase 1, e.g. gross 30,000 kg minus head tare 8,000 kg gives
    /// 22,000 kg; it is 0 while no lookup is held.
    /// </summary>
    public decimal ContainerCargoKg => Phase1GrossKg - Phase1HeadTareKg;

    /// <summary>
    /// The selected Phase-2 item's CurrentWeightKg serves as the Phase-2 head tare; it is 0 for
    /// other kinds or when that weight is null.
    /// </summary>
    public decimal Phase2HeadTareKg => SelectedItem?.Kind == "Phase2" ? SelectedItem.CurrentWeightKg ?? 0m : 0m;
    public decimal Phase2CombinedKg => CapturedWeightKg;
    /// <summary>
    /// Worked example: captured 12,000 kg minus head tare 8,000 kg gives an empty container of
    /// 4,000 kg, so net cargo is 22,000 − 4,000 = 18,000 kg. These values are for display; the
    /// Phase-2 request sends only the captured weight.
    /// </summary>
    public decimal EmptyContainerKg => Phase2CombinedKg - Phase2HeadTareKg;
    public decimal NetCargoKg => ContainerCargoKg - EmptyContainerKg;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Rebuilds OpenItems from _allItems. The selection is kept only if it is still in the filtered
    /// list; otherwise it is cleared, which also resets the form. HasSearch is computed, so its
    /// change is raised by hand.
    /// </summary>
    private void ApplyFilter()
    {
        var selected = SelectedItem;
        OpenItems.Clear();
        foreach (var item in _allItems.Where(Matches))
            OpenItems.Add(item);

        if (selected is not null && !OpenItems.Contains(selected))
            SelectedItem = null;

        OnPropertyChanged(nameof(HasSearch));
    }

    private bool Matches(OpenDetachWeighingDto item)
    {
        // An empty or whitespace term matches every item. Otherwise the item matches when any of
        // the five fields contains the term case-insensitively; null fields never match.
        var term = SearchText?.Trim();
        if (string.IsNullOrEmpty(term)) return true;
        bool FieldMatches(string? value) => value is not null && value.Contains(term, StringComparison.OrdinalIgnoreCase);
        return FieldMatches(item.ContainerNo) || FieldMatches(item.TruckPlate) || FieldMatches(item.EntryPassCode) || FieldMatches(item.CargoOwner) || FieldMatches(item.ItemProduct);
    }

    partial void OnSelectedItemChanged(OpenDetachWeighingDto? value)
    {
        // Every per-item input is reset so nothing captured for one item is submitted for another;
        // the truck plate is prefilled from the new item, or emptied when the selection is
        // cleared.
        CapturedWeightKg = 0;
        CapturedAtUtc = null;
        SealNumber = string.Empty;
        Remarks = string.Empty;
        StatusMessage = string.Empty;
        IsStatusError = false;
        Phase2ContainerNo = string.Empty;
        Phase1Lookup = null;
        Phase1LookupMessage = string.Empty;
        IsPhase1LookupError = false;
        TruckPlateNumber = value?.TruckPlate ?? string.Empty;
    }

    public Task OnNavigatedToAsync()
    {
        // Retries the scale subscription when none is held, for example when GetScale returned
        // null earlier. The old value is passed as null because the handler never reads it.
        if (SelectedBridge is not null && _currentScale is null) OnSelectedBridgeChanged(null, SelectedBridge);
        return RefreshListAsync();
    }

    [RelayCommand]
    private async Task RefreshListAsync()
    {
        IsLoading = true;
        try
        {
            var items = await _api.GetOpenDetachWeighingsAsync();
            _allItems.Clear();
            // Items are shown oldest first by CapturedInAt.
            _allItems.AddRange(items.OrderBy(i => i.CapturedInAt));
            ApplyFilter();

            // Failures here are only logged inside the method, so a broken pairable list does not
            // turn the main list load into an error.
            await RefreshPairableContainersAsync();

            // The middle case only arises when a search term hides every item, so the message
            // quotes the trimmed term against the pending total.
            if (_allItems.Count == 0) StatusMessage = "No pending detach actions.";
            else if (OpenItems.Count == 0) StatusMessage = $"No match for \"{SearchText!.Trim()}\" in {_allItems.Count} pending item(s).";
            else StatusMessage = string.Empty;
            IsStatusError = false;
        }
        catch (Exception ex)
        {
            // The error appears both in the status line and as a notification.
            StatusMessage = "Failed to load list: " + ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void CaptureWeight()
    {
        // A capture needs a stable, positive live reading; the time is recorded in UTC and later
        // sent as WeightCapturedAt.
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
        CapturedWeightKg = LiveWeightKg;
        CapturedAtUtc = DateTime.UtcNow;
        StatusMessage = $"Weight captured: {CapturedWeightKg:N0} kg";
        IsStatusError = false;
    }

    private async Task RefreshPairableContainersAsync()
    {
        try
        {
            var containers = await _api.GetPairablePhase1ContainersAsync();
            // The previous pick is restored by container number, ignoring case. Whenever the
            // setter sees a restored match as a new value, OnSelectedPairableContainerChanged
            // refills Phase2ContainerNo and runs a fresh lookup.
            var previous = SelectedPairableContainer?.ContainerNo;
            PairableContainers.Clear();
            foreach (var c in containers.OrderBy(c => c.ContainerNo))
                PairableContainers.Add(c);
            SelectedPairableContainer = previous is null
                ? null
                : PairableContainers.FirstOrDefault(c => string.Equals(c.ContainerNo, previous, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load pairable containers for Phase-2 WB OUT.");
        }
    }

    [RelayCommand]
    private async Task LookupPhase1Async()
    {
        // A blank container number does nothing, and the lookup state is left as it was.
        if (string.IsNullOrWhiteSpace(Phase2ContainerNo)) return;
        IsLoading = true;
        Phase1Lookup = null;
        Phase1LookupMessage = "Looking up Phase-1…";
        IsPhase1LookupError = false;
        try
        {
            var requestedNo = Phase2ContainerNo.Trim();
            var lookup = await _api.GetOpenPhase1ByContainerAsync(requestedNo);
            // If the container number was edited while the call was in flight, the result belongs
            // to an older number and is dropped; the edit has already reset the lookup state.
            if (!string.Equals(Phase2ContainerNo.Trim(), requestedNo, StringComparison.Ordinal)) return;
            if (lookup is null)
            {
                Phase1LookupMessage = $"No open Phase-1 weighing found for container '{Phase2ContainerNo}'.";
                IsPhase1LookupError = true;
                return;
            }
            Phase1Lookup = lookup;
            Phase1LookupMessage = "Phase-1 weighing found ✓";
            IsPhase1LookupError = false;
        }
        catch (Exception ex)
        {
            // Lookup errors are shown only in the lookup message area, not as a notification.
            Phase1LookupMessage = ex.Message;
            IsPhase1LookupError = true;
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void ClearForm()
    {
        // Clearing SelectedItem already resets most fields through OnSelectedItemChanged; the
        // assignments below also cover the case where nothing was selected.
        SelectedItem = null;
        CapturedWeightKg = 0;
        CapturedAtUtc = null;
        TruckPlateNumber = string.Empty;
        SealNumber = string.Empty;
        Remarks = string.Empty;
        Phase2ContainerNo = string.Empty;
        Phase1Lookup = null;
        Phase1LookupMessage = string.Empty;
        IsPhase1LookupError = false;
        StatusMessage = string.Empty;
        IsStatusError = false;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        if (SelectedItem is null) return;
        // Lets only one submit run at a time. CanSubmit does not read IsLoading, so a second click
        // during the awaits would otherwise start a duplicate request; the flag is released in the
        // finally block.
        if (Interlocked.CompareExchange(ref _submitInFlight, 1, 0) != 0) return;
        IsLoading = true;
        try
        {
            // Any kind other than "Phase1" takes the Phase-2 path.
            if (SelectedItem.Kind == "Phase1")
                await SubmitPhase1OutAsync(SelectedItem);
            else
                await SubmitPhase2OutAsync(SelectedItem);
        }
        finally
        {
            IsLoading = false;
            Interlocked.Exchange(ref _submitInFlight, 0);
        }
    }

    private int _submitInFlight;

    /// <summary>
    /// Re-evaluated whenever SelectedItem, CapturedWeightKg or Phase1Lookup changes. Every kind
    /// needs a positive captured weight, and only "Phase2" also needs a Phase-1 lookup.
    /// </summary>
    private bool CanSubmit() =>
        SelectedItem is not null &&
        CapturedWeightKg > 0 &&
        (SelectedItem.Kind != "Phase2" || Phase1Lookup is not null);

    private async Task SubmitPhase1OutAsync(OpenDetachWeighingDto item)
    {
        try
        {
            // A blank plate is sent as null, and a missing capture time falls back to the current
            // UTC time.
            var request = new DetachPhase1WeighOutRequest
            {
                WeighingId = item.Id,
                TruckPlateNumber = string.IsNullOrWhiteSpace(TruckPlateNumber) ? null : TruckPlateNumber,
                Weight = CapturedWeightKg,
                WeightCapturedAt = CapturedAtUtc ?? DateTime.UtcNow
            };

            var result = await _api.SubmitDetachPhase1WeighOutAsync(request);

            _logger.LogInformation("Detach Phase-1 WB OUT submitted | WeighingId={Id} | Container={Container} | HeadTare={Tare}",
                item.Id, item.ContainerNo, CapturedWeightKg);

            _notification.ShowSuccess(
                $"Phase-1 WB OUT recorded.\n\n" +
                $"Weighing No. : {result.WeighingNumber}\n" +
                $"Container    : {item.ContainerNo}\n" +
                $"Head Tare    : {CapturedWeightKg:N0} kg\n" +
                $"Status       : OUTSTANDING\n\n" +
                $"Cargo net weight will be finalised when the\n" +
                $"empty container leaves (Phase-2 WB OUT).");

            // Printing happens before SelectedItem is cleared because the slip reads the captured
            // weight and the form state that clearing resets. Print errors are caught inside, so
            // the reload still runs.
            await PrintDetachSlipAsync(item, PrintDocType.DetachPhase1Out, result.WeighingNumber);

            SelectedItem = null;
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
    }

    private async Task SubmitPhase2OutAsync(OpenDetachWeighingDto item)
    {
        // Submission stops here when the lookup or the container number is missing at submit time.
        if (Phase1Lookup is null || string.IsNullOrWhiteSpace(Phase2ContainerNo))
        {
            _notification.ShowError("Enter the container number and look up its Phase-1 weighing first.");
            return;
        }

        var containerNo = Phase2ContainerNo.Trim();
        try
        {
            // The selected item's Id is sent as the tare log id. The line id comes from the
            // selected bridge and is null when no bridge is selected.
            var request = new DetachPhase2WeighOutRequest
            {
                ContainerTareLogId = item.Id,
                ContainerNo = containerNo,
                Weight = CapturedWeightKg,
                WeightCapturedAt = CapturedAtUtc ?? DateTime.UtcNow,
                SealNumber = string.IsNullOrWhiteSpace(SealNumber) ? null : SealNumber,
                Remarks = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks,
                WeighbridgeLineId = SelectedBridge?.LineId
            };

            var result = await _api.SubmitDetachPhase2WeighOutAsync(request);

            // The logged and displayed net cargo is the server's result.Netto, not the locally
            // computed NetCargoKg.
            _logger.LogInformation("Detach Phase-2 WB OUT submitted | TareLogId={Id} | Container={Container} | NetCargo={Net}",
                item.Id, containerNo, result.Netto);

            _notification.ShowSuccess(
                $"Detach cycle COMPLETED ✓\n\n" +
                $"Weighing No. : {result.WeighingNumber}\n" +
                $"Container    : {containerNo}\n" +
                $"Net Cargo    : {result.Netto:N0} kg\n\n" +
                $"SAP sync event published.");

            await PrintDetachSlipAsync(item, PrintDocType.DetachPhase2Out, result.WeighingNumber);
            SelectedItem = null;
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
    }

    private async Task PrintDetachSlipAsync(OpenDetachWeighingDto item, PrintDocType docType, string? weighingNumber)
    {
        try
        {
            // The Phase-2 slip takes Phase-1 data from the lookup and Phase-2 weights from the
            // item and the capture. The Phase-1 slip uses the item's current weight as gross and
            // the captured weight as head tare. printedAt is the capture time, or now if none.
            var isFinal = docType == PrintDocType.DetachPhase2Out;
            var printedAt = isFinal ? (CapturedAtUtc ?? DateTime.UtcNow) : (CapturedAtUtc ?? DateTime.UtcNow);

            var detach = new DetachSlipInfo
            {
                ItrNo = (isFinal ? Phase1Lookup?.ItrNo : item.ItrNo) ?? string.Empty,
                ContainerNo = isFinal ? (Phase2ContainerNo?.Trim() ?? string.Empty) : item.ContainerNo,
                HeadPlate = item.TruckPlate ?? TruckPlateNumber ?? string.Empty,
                Phase1GrossKg = isFinal ? Phase1Lookup?.Phase1GrossKg : item.CurrentWeightKg,
                Phase1GrossAt = isFinal ? Phase1Lookup?.Phase1GrossAt : item.CapturedInAt,
                Phase1HeadTareKg = isFinal ? Phase1Lookup?.Phase1HeadTareKg : CapturedWeightKg,
                Phase1HeadTareAt = isFinal ? Phase1Lookup?.Phase1CompletedAt : printedAt,
                Phase2HeadTareKg = isFinal ? Phase2HeadTareKg : null,
                Phase2HeadTareAt = isFinal ? item.CapturedInAt : null,
                Phase2CombinedKg = isFinal ? CapturedWeightKg : null,
                Phase2CombinedAt = isFinal ? printedAt : null
            };

            var slip = new WeighmentSlipData
            {
                Stage = PrintStage.WbOut,
                WeighingLine = SelectedBridge?.BridgeName ?? string.Empty,
                WeighingNumber = weighingNumber ?? string.Empty,
                EntryPassCode = (isFinal ? Phase1Lookup?.EntryPassCode : item.EntryPassCode) ?? string.Empty,
                Destination = item.Destination ?? string.Empty,
                Warehouse = item.WarehouseCode ?? string.Empty,
                ProductCode = item.ProductCode ?? string.Empty,
                ItemProduct = (isFinal ? Phase1Lookup?.ItemProduct : item.ItemProduct) ?? string.Empty,
                CargoOwner = (isFinal ? Phase1Lookup?.CargoOwner : item.CargoOwner) ?? string.Empty,
                Transporter = item.Transporter ?? string.Empty,
                TruckContainerNo = item.TruckPlate ?? string.Empty,
                PrintedAt = printedAt,
                Detach = detach
            };

            // The router returns how many outputs were produced. With 0, HasRuleFor only chooses
            // which reason is logged, and the operator is not notified.
            var printed = await _printer.RouteAsync(slip, docType);
            if (printed == 0)
                _logger.LogWarning(
                    "Detach slip produced no output for {DocType} — {Reason}.",
                    docType,
                    _printer.HasRuleFor(slip)
                        ? "the rule matched but every printer in it failed"
                        : "no print routing rule matched");
        }
        catch (Exception ex)
        {
            // The weighing is already saved at this point, so a print failure is logged and shown
            // as a warning rather than undoing anything.
            _logger.LogError(ex, "Failed to print detach slip {DocType}", docType);
            _notification.ShowWarning("Weighing saved, but printing failed: " + ex.Message);
        }
    }
}
