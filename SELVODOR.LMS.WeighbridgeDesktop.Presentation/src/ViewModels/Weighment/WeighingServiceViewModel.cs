using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

/// <summary>
/// Weighing Service screen: capture the empty and full weight of a truck off the
/// weighbridge scale, fill in the values that come from the front-office stamp, and
/// save them as one offline manual weighing.
/// </summary>
public sealed partial class WeighingServiceViewModel : ObservableObject
{
    private readonly IBridgeService _bridgeService;
    private readonly INotificationService _notification;
    private readonly IUiThreadDispatcher _uiThread;
    private readonly IWeighbridgeApiClient _api;
    private readonly ISessionStore _session;
    private readonly IPrinterRouter _printerRouter;
    /// <summary>
    /// _lastCompleted is set together with _lastSlip after each successful save. Clear() leaves
    /// both untouched, so Print after a cleared form still prints the last saved weighing.
    /// </summary>
    private OfflineManualWeighResultDto? _lastCompleted;
    private WeighmentSlipData? _lastSlip;
    private readonly ILogger<WeighingServiceViewModel> _logger;
    private IScaleReader? _currentScale;
    private EventHandler<decimal>? _scaleWeightHandler;
    private EventHandler<bool>? _scaleConnectionHandler;
    /// <summary>
    /// This is the re-entrancy flag for SubmitAsync: 0 means idle and 1 means a save is running. It
    /// is only changed through Interlocked.
    /// </summary>
    private int _submitInFlight;

    public WeighingServiceViewModel(
        IBridgeService bridgeService,
        INotificationService notification,
        IUiThreadDispatcher uiThread,
        IWeighbridgeApiClient api,
        ISessionStore session,
        IPrinterRouter printerRouter,
        ILogger<WeighingServiceViewModel> logger)
    {
        _bridgeService = bridgeService;
        _notification = notification;
        _uiThread = uiThread;
        _api = api;
        _session = session;
        _printerRouter = printerRouter;
        _logger = logger;
        Bridges = bridgeService.Bridges;
        // HasServiceDocumentItems is computed from the collection, so its change has to be raised
        // by hand whenever items are added or cleared.
        ServiceDocumentItems.CollectionChanged += (_, _) =>
            OnPropertyChanged(nameof(HasServiceDocumentItems));

        // Assigning the first bridge runs OnSelectedBridgeChanged, which subscribes to that
        // bridge's scale. With no bridges the selection stays null and SubmitAsync reports "No
        // bridge selected."
        if (Bridges.Count > 0)
        {
            SelectedBridge = Bridges[0];
        }
    }

    #region Top bar

    public IReadOnlyList<BridgeOption> Bridges { get; }

    /// <summary>
    /// The bridge whose scale feeds the live display. Switching bridges re-subscribes
    /// to that bridge's scale.
    /// </summary>
    [ObservableProperty]
    private BridgeOption? _selectedBridge;

    [ObservableProperty]
    private bool _isScaleOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyWeight))]
    [NotifyPropertyChangedFor(nameof(IsFullWeight))]
    private WeighingMode _weighingMode = WeighingMode.EmptyWeight;

    [ObservableProperty]
    private decimal _liveWeightKg;

    [ObservableProperty]
    private bool _scaleStable;

    /// <summary>
    /// Only one scale feeds the display at a time. The old scale's handlers are removed before the
    /// new scale is wired up, so readings from a bridge no longer selected cannot overwrite the
    /// live weight.
    /// </summary>
    partial void OnSelectedBridgeChanged(BridgeOption? oldValue, BridgeOption? newValue)
    {
        if (_currentScale != null)
        {
            if (_scaleWeightHandler != null)
            {
                _currentScale.WeightChanged -= _scaleWeightHandler;
                _scaleWeightHandler = null;
            }
            if (_scaleConnectionHandler != null)
            {
                _currentScale.ConnectionStateChanged -= _scaleConnectionHandler;
                _scaleConnectionHandler = null;
            }
            _currentScale = null;
        }

        if (newValue == null) return;
        _currentScale = _bridgeService.GetScale(newValue.BridgeId);
        if (_currentScale == null) return;

        // The handlers are kept in fields because a lambda can only be unsubscribed with the same
        // delegate instance. Both handlers post to the UI thread before touching bound properties.
        var scale = _currentScale;
        _scaleWeightHandler = (_, w) => _uiThread.Post(() =>
        {
            // Work posted before a bridge switch is dropped once another scale is current.
            if (!ReferenceEquals(_currentScale, scale)) return;
            LiveWeightKg = w;
            ScaleStable = scale.IsStable;
        });
        _scaleConnectionHandler = (_, connected) => _uiThread.Post(() => IsScaleOnline = connected);

        _currentScale.WeightChanged += _scaleWeightHandler;
        _currentScale.ConnectionStateChanged += _scaleConnectionHandler;

        // The display is seeded from the scale's current state because the events only report
        // changes. The weight reads 0 until the first WeightChanged arrives.
        IsScaleOnline = _currentScale.IsConnected;
        LiveWeightKg = 0m;
        ScaleStable = _currentScale.IsStable;
    }

    [ObservableProperty]
    private decimal _emptyWeightKg;

    [ObservableProperty]
    private DateTime? _emptyWeightAt;

    /// <summary>
    /// Whether the Capture button is labelled/targets the empty-weight step.
    /// </summary>
    public bool IsEmptyWeight => WeighingMode == WeighingMode.EmptyWeight;

    /// <summary>
    /// Whether the Capture button is labelled/targets the full-weight step.
    /// </summary>
    public bool IsFullWeight => WeighingMode == WeighingMode.FullWeight;

    [ObservableProperty]
    private decimal _fullWeightKg;

    [ObservableProperty]
    private DateTime? _fullWeightAt;

    [ObservableProperty]
    private decimal _netWeightKg;

    /// <summary>
    /// Net is the absolute difference, so it comes out positive whichever pass is taken first.
    /// Empty 14,200 and full 38,650 give 24,450. With only one weight captured, net equals that
    /// weight, e.g. full 38,650 with empty 0 gives 38,650.
    /// </summary>
    partial void OnEmptyWeightKgChanged(decimal value) =>
        NetWeightKg = Math.Abs(FullWeightKg - value);

    partial void OnFullWeightKgChanged(decimal value) =>
        NetWeightKg = Math.Abs(value - EmptyWeightKg);

    #endregion

    #region Data capture form

    /// <summary>
    /// The whole weighing is one record: the service document by number prefills the
    /// owner/product/project/vessel fields below and saves as a single offline manual
    /// weighing with both weights on it (or just the first weight so far — the desktop
    /// re-prefills that open weighing by truck number for the second pass).
    /// </summary>
    public ObservableCollection<ServiceDocumentOptionDto> ServiceDocuments { get; } = [];
    public ObservableCollection<ServiceDocumentOptionItemDto> ServiceDocumentItems { get; } = [];
    public ObservableCollection<TruckOptionDto> Trucks { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedServiceDocumentRemaining))]
    private ServiceDocumentOptionDto? _selectedServiceDocument;

    [ObservableProperty]
    private bool _isServiceDocumentsLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedServiceDocumentItemRemaining))]
    private ServiceDocumentOptionItemDto? _selectedServiceDocumentItem;

    [ObservableProperty]
    private TruckOptionDto? _selectedTruck;

    [ObservableProperty]
    private bool _isTrucksLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSecondPass))]
    [NotifyPropertyChangedFor(nameof(CanCaptureEmptyWeight))]
    [NotifyPropertyChangedFor(nameof(CanCaptureFullWeight))]
    [NotifyPropertyChangedFor(nameof(SecondPassNotice))]
    private OpenManualWeighDto? _openWeighing;

    [ObservableProperty]
    private string _truckNumber = string.Empty;

    [ObservableProperty]
    private string _documentNumber = string.Empty;

    [ObservableProperty]
    private string _documentType = string.Empty;

    [ObservableProperty]
    private string _cargoOwnerName = string.Empty;

    [ObservableProperty]
    private string _cargoOwnerCode = string.Empty;

    [ObservableProperty]
    private string _productName = string.Empty;

    [ObservableProperty]
    private string _productCode = string.Empty;

    [ObservableProperty]
    private string _project = string.Empty;

    [ObservableProperty]
    private string _vesselName = string.Empty;

    [ObservableProperty]
    private string _remarks = string.Empty;

    [ObservableProperty]
    private string _tallyOfficer = string.Empty;

    [ObservableProperty]
    private string _driverName = string.Empty;

    [ObservableProperty]
    private string _weighbridgeOfficer = string.Empty;

    partial void OnSelectedServiceDocumentChanged(ServiceDocumentOptionDto? value)
    {
        // Items from the previous document are dropped first. Setting the item to null hits the
        // early return in its handler, so no product fields are wiped there.
        ServiceDocumentItems.Clear();
        SelectedServiceDocumentItem = null;
        if (value is null) return;

        DocumentNumber = value.ReferenceCode;
        // A blank DocType keeps whatever document type is already in the form.
        if (!string.IsNullOrWhiteSpace(value.DocType))
        {
            DocumentType = value.DocType;
        }

        CargoOwnerCode = value.BusinessUnitCode ?? string.Empty;
        // Both the owner code and the owner name are taken from BusinessUnitCode.
        CargoOwnerName = value.BusinessUnitCode ?? string.Empty;
        Project = value.Project ?? string.Empty;
        // Vessel is cleared here because only an item supplies a vessel name.
        VesselName = string.Empty;

        foreach (var item in value.Items)
        {
            ServiceDocumentItems.Add(item);
        }

        // With exactly one item, it is auto-selected and its handler fills the product. With no
        // items, the product comes from the document header, and blank header values keep the
        // current text. With several items, the product stays blank until the operator picks one,
        // unless the truck's open weighing on this document already names it.
        var openItem = OpenWeighing?.DocumentNumber == value.ReferenceCode
            ? ServiceDocumentItems.FirstOrDefault(i => i.ProductCode == OpenWeighing.ProductCode)
            : null;
        if (ServiceDocumentItems.Count == 1 || openItem is not null)
        {
            SelectedServiceDocumentItem = openItem ?? ServiceDocumentItems[0];
        }
        else if (ServiceDocumentItems.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(value.ProductName))
            {
                ProductName = value.ProductName;
            }

            if (!string.IsNullOrWhiteSpace(value.ProductCode))
            {
                ProductCode = value.ProductCode;
            }
        }
        else
        {
            ProductName = string.Empty;
            ProductCode = string.Empty;
        }
    }

    partial void OnSelectedServiceDocumentItemChanged(ServiceDocumentOptionItemDto? value)
    {
        if (value is null) return;

        // Product code and name are always replaced, with null becoming empty. Project and vessel
        // are only replaced when the item has a value, so the document's project survives.
        ProductCode = value.ProductCode ?? string.Empty;
        ProductName = value.ProductName ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(value.Project))
        {
            Project = value.Project;
        }

        if (!string.IsNullOrWhiteSpace(value.VesselName))
        {
            VesselName = value.VesselName;
        }
    }

    /// <summary>
    /// Truck picked from the Truck Number list, or typed freely. Picking a truck
    /// also checks whether it has an unfinished weighing — if so, the form re-prefills
    /// from it and the next capture is steered at the weight still missing.
    /// </summary>
    partial void OnSelectedTruckChanged(TruckOptionDto? value)
    {
        if (value is null) return;

        TruckNumber = value.PlateNumber;
        // This is fire-and-forget. LoadOpenWeighingAsync catches its own API failure and applies
        // the result through the UI thread.
        _ = LoadOpenWeighingAsync(value.PlateNumber);
    }

    [RelayCommand]
    private async Task LoadTrucksAsync(string? searchTerm = null)
    {
        try
        {
            IsTrucksLoading = true;
            var options = await _api.GetTruckOptionsAsync(searchTerm);
            // The bound collection is replaced on the UI thread whichever thread resumes after the
            // await.
            _uiThread.Post(() =>
            {
                Trucks.Clear();
                foreach (var option in options)
                {
                    Trucks.Add(option);
                }
            });
        }
        catch (Exception ex)
        {
            // On failure the previous list stays as it is, and the plate remains free text.
            _logger.LogWarning(ex, "Failed to load trucks; the plate can still be typed in.");
        }
        finally
        {
            IsTrucksLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadServiceDocumentsAsync(string? searchTerm = null)
    {
        try
        {
            IsServiceDocumentsLoading = true;
            var options = await _api.GetServiceDocumentOptionsAsync(
                    searchTerm, false, _session.WarehouseCode);
            _uiThread.Post(() =>
            {
                ServiceDocuments.Clear();
                foreach (var option in options)
                {
                    ServiceDocuments.Add(option);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load service documents; the number can still be typed in.");
        }
        finally
        {
            IsServiceDocumentsLoading = false;
        }
    }

    /// <summary>
    /// AutoCompleteBox AsyncPopulator — queries the backend per keystroke so the
    /// dropdown finds service documents outside the initially-loaded set. Also
    /// refreshes that collection with the fresh result set, which the existing
    /// dropdown bindings read from.
    /// </summary>
    public async Task<IEnumerable<object>> SearchServiceDocumentsAsync(string? searchTerm, CancellationToken ct)
    {
        try
        {
            var options = await _api.GetServiceDocumentOptionsAsync(
                    searchTerm, false, _session.WarehouseCode, ct);
            _uiThread.Post(() =>
            {
                ServiceDocuments.Clear();
                foreach (var option in options)
                {
                    ServiceDocuments.Add(option);
                }
            });
            // The raw options go back to the dropdown. Any failure, a cancelled search included,
            // returns an empty list instead of throwing.
            return options;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to search service documents; the number can still be typed in.");
            return Array.Empty<object>();
        }
    }

    /// <summary>
    /// AutoCompleteBox AsyncPopulator — hits the backend per keystroke with the
    /// partial plate number the operator typed, so the dropdown narrows as you type.
    /// Also refreshes the Trucks collection with the fresh result set so selecting an
    /// option from the dropdown works unchanged.
    /// </summary>
    public async Task<IEnumerable<object>> SearchTrucksAsync(string? searchTerm, CancellationToken ct)
    {
        try
        {
            var options = await _api.GetTruckOptionsAsync(searchTerm, ct);
            _uiThread.Post(() =>
            {
                Trucks.Clear();
                foreach (var option in options)
                {
                    Trucks.Add(option);
                }
            });
            return options;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to search trucks; the plate can still be typed in.");
            return Array.Empty<object>();
        }
    }

    public string SelectedServiceDocumentRemaining =>
        SelectedServiceDocument?.RemainingDisplay ?? string.Empty;

    public bool HasServiceDocumentItems => ServiceDocumentItems.Count > 0;

    public string SelectedServiceDocumentItemRemaining =>
        SelectedServiceDocumentItem?.RemainingDisplay ?? string.Empty;

    #endregion

    #region Second pass (resume an open weighing)

    /// <summary>
    /// True while the unfinished weighing found in OnSelectedTruckChanged is still being
    /// re-used as prefill — drives the "weighing in progress" banner.
    /// </summary>
    public bool IsSecondPass => OpenWeighing is not null;

    /// <summary>
    /// The Empty Weight button is only allowed when this truck has no empty weight yet.
    /// </summary>
    public bool CanCaptureEmptyWeight => OpenWeighing?.NeedsEmptyWeight ?? true;

    /// <summary>
    /// The Full Weight button is only allowed when this truck has no full weight yet.
    /// </summary>
    public bool CanCaptureFullWeight => OpenWeighing?.NeedsFullWeight ?? true;

    /// <summary>
    /// One-line status for the banner, e.g. "WSV-240513-0001 — full weight still to take".
    /// </summary>
    public string SecondPassNotice =>
        OpenWeighing is null
            ? string.Empty
            : $"{OpenWeighing.WeighingNumber} — {(OpenWeighing.NeedsFullWeight ? "full" : "empty")} weight still to take";

    /// <summary>
    /// Pre-fills the data-capture form and the weight boxes from an unfinished weighing
    /// for <paramref name="truckNumber"/>, or leaves a fresh-weighing state if none.
    /// </summary>
    private async Task LoadOpenWeighingAsync(string truckNumber)
    {
        OpenManualWeighDto? open = null;
        try
        {
            // A failed lookup leaves open as null, and the truck is then treated as having no
            // unfinished weighing.
            open = await _api.GetOpenManualWeighAsync(truckNumber);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check whether {TruckNumber} has an unfinished weighing.", truckNumber);
        }

        _uiThread.Post(() =>
        {
            // This runs even when open is null. A previous truck's open weighing is dropped, and
            // the fields it prefilled are cleared; otherwise the form fields are left as they are.
            var previous = OpenWeighing;
            OpenWeighing = open;
            if (open is null)
            {
                if (previous is not null)
                {
                    DocumentNumber = string.Empty;
                    DocumentType = string.Empty;
                    CargoOwnerCode = string.Empty;
                    CargoOwnerName = string.Empty;
                    ProductCode = string.Empty;
                    ProductName = string.Empty;
                    Project = string.Empty;
                    VesselName = string.Empty;
                    EmptyWeightKg = 0;
                    EmptyWeightAt = null;
                    FullWeightKg = 0;
                    FullWeightAt = null;
                    WeighingMode = WeighingMode.EmptyWeight;
                }
                return;
            }

            DocumentNumber = open.DocumentNumber ?? string.Empty;
            DocumentType = open.DocumentType ?? string.Empty;
            CargoOwnerCode = open.CargoOwnerCode ?? string.Empty;
            CargoOwnerName = open.CargoOwnerName ?? string.Empty;
            ProductCode = open.ProductCode ?? string.Empty;
            ProductName = open.ProductName ?? string.Empty;
            Project = open.Project ?? string.Empty;
            VesselName = open.VesselName ?? string.Empty;

            // Both weights are copied as given. Setting them recomputes NetWeightKg through the
            // weight change handlers.
            EmptyWeightKg = open.EmptyWeight;
            EmptyWeightAt = open.EmptyWeightAt;
            FullWeightKg = open.FullWeight;
            FullWeightAt = open.FullWeightAt;

            // Steer the next capture at whichever pass is actually missing.
            WeighingMode = open.NeedsFullWeight ? WeighingMode.FullWeight : WeighingMode.EmptyWeight;
        });
    }

    #endregion

    #region Weight capture buttons

    /// <summary>
    /// Weight button: Empty Weight in empty-weight mode, Full Weight in full-weight mode.
    /// Only captures when the live scale reports a stable reading.
    /// </summary>
    [RelayCommand]
    private void CaptureWeight()
    {
        // Only a stable reading is captured. The weight taken is the last LiveWeightKg posted from
        // the scale.
        if (!ScaleStable)
        {
            _notification.ShowWarning("Scale not stable — please wait", null);
            return;
        }

        if (WeighingMode == WeighingMode.EmptyWeight)
        {
            // A weight already recorded on the open weighing is never overwritten from the scale.
            if (!CanCaptureEmptyWeight)
            {
                _notification.ShowWarning("This truck already has an empty weight", null);
                return;
            }
            EmptyWeightKg = LiveWeightKg;
            // Capture times are stored in UTC.
            EmptyWeightAt = DateTime.UtcNow;
        }
        else
        {
            if (!CanCaptureFullWeight)
            {
                _notification.ShowWarning("This truck already has a full weight", null);
                return;
            }
            FullWeightKg = LiveWeightKg;
            FullWeightAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Saves the whole weighing in one go: the captured empty/full weights together
    /// with whatever the operator has already typed in for the truck, document and
    /// weighbridge officer. At least one weight is required.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        // The validation runs before the flag is taken, so a rejected submit never leaves it set.
        if (string.IsNullOrWhiteSpace(TruckNumber))
        {
            _notification.ShowError("Truck number is required", null);
            return;
        }

        // Zero means "not captured". Both weights at 0 is rejected, and a genuine 0 kg reading
        // counts as no weight.
        if (EmptyWeightKg == 0 && FullWeightKg == 0)
        {
            _notification.ShowError("Please capture at least one weight before submitting", null);
            return;
        }

        // Only the call that flips the flag from 0 to 1 proceeds. A second click during a save
        // returns silently without a message.
        if (Interlocked.CompareExchange(ref _submitInFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // This throws inside the try, so a missing bridge is shown as an error and the flag is
            // still released in finally.
            var bridgeId = (SelectedBridge ?? throw new InvalidOperationException("No bridge selected.")).BridgeId;

            // Blank optional text is sent as null and the rest is trimmed. An uncaptured weight
            // goes as 0 with a null timestamp.
            var request = new OfflineManualWeighRequest
            {
                TruckNumber = TruckNumber.Trim(),
                DocumentNumber = string.IsNullOrWhiteSpace(DocumentNumber) ? null : DocumentNumber.Trim(),
                DocumentType = string.IsNullOrWhiteSpace(DocumentType) ? null : DocumentType.Trim(),
                CargoOwnerName = string.IsNullOrWhiteSpace(CargoOwnerName) ? null : CargoOwnerName.Trim(),
                CargoOwnerCode = string.IsNullOrWhiteSpace(CargoOwnerCode) ? null : CargoOwnerCode.Trim(),
                ProductName = string.IsNullOrWhiteSpace(ProductName) ? null : ProductName.Trim(),
                ProductCode = string.IsNullOrWhiteSpace(ProductCode) ? null : ProductCode.Trim(),
                Project = string.IsNullOrWhiteSpace(Project) ? null : Project.Trim(),
                VesselName = string.IsNullOrWhiteSpace(VesselName) ? null : VesselName.Trim(),
                Remarks = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks.Trim(),
                WarehouseCode = string.IsNullOrWhiteSpace(_session.WarehouseCode) ? null : _session.WarehouseCode,
                BridgeId = bridgeId,
                EmptyWeight = EmptyWeightKg,
                EmptyWeightAt = EmptyWeightAt,
                FullWeight = FullWeightKg,
                FullWeightAt = FullWeightAt
            };

            var result = await _api.CreateOfflineManualWeighAsync(request);
            _lastCompleted = result;
            // The slip must be built before Clear() runs below, because BuildSlip reads the
            // on-screen fields that Clear empties. Only the weighing number and the weights come
            // from the server result.
            _lastSlip = BuildSlip(result);
            _logger.LogInformation(
                "Offline manual weighing saved: {WeighingNumber}, Completed={IsCompleted}, Net={Netto} kg",
                result.WeighingNumber, result.IsCompleted, result.Netto);

            _notification.ShowSuccess(DescribeSubmit(result), null);
            // The order is save, then open the barrier, then clear the form. An unconfirmed
            // barrier only warns from inside OpenBarrierAsync.
            await OpenBarrierAsync();
            // Clearing also resets SelectedTruck and SelectedServiceDocument. Their change
            // handlers return early on null, so no lookups start.
            Clear();
            // Refresh the remaining quantity shown for the selected service document
            // after this weighing was accepted against it.
            await LoadServiceDocumentsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save manual weighing");
            _notification.ShowError(ex.Message, null);
        }
        finally
        {
            // The flag is released on every path, including failures, so the next submit is
            // accepted.
            Interlocked.Exchange(ref _submitInFlight, 0);
        }
    }

    /// <summary>
    /// Opens the barrier gate of the selected bridge right after a successful submit
    /// and lets the gate close itself again. A bridge without a configured barrier gate
    /// is a no-op; a barrier that does not confirm it opened only warns, it does not
    /// fail the already-saved weighing.
    /// </summary>
    private async Task OpenBarrierAsync()
    {
        // With no bridge selected there is no gate, so this path is a no-op as well.
        var gate = SelectedBridge is null ? null : _bridgeService.GetGate(SelectedBridge.BridgeId);
        if (gate is null)
        {
            _logger.LogDebug("No barrier gate on bridge {BridgeId} — nothing to open.", SelectedBridge?.BridgeId);
            return;
        }

        if (!await gate.OpenWithAutoCloseAsync())
        {
            _notification.ShowError(
                "Weighing saved, but the barrier gate did not confirm it opened — open it manually.",
                null);
        }
    }

    /// <summary>
    /// Describes what just got saved. A completed save lists empty, full and net weight,
    /// plus the product quantity left when the server reports one. A save with only one
    /// weight names the weight still to take.
    /// </summary>
    private static string DescribeSubmit(OfflineManualWeighResultDto result)
    {
        // On an incomplete save, whichever weight is positive is the one taken. Empty 14,200 and
        // full 0 give "Empty 14,200 kg · full weight still to take".
        if (!result.IsCompleted)
        {
            var first = result.EmptyWeight > 0
                ? $"Empty {result.EmptyWeight:N0} kg"
                : $"Full {result.FullWeight:N0} kg";
            var missing = result.EmptyWeight > 0 ? "full" : "empty";
            return $"Saved: {result.WeighingNumber}  ·  {first}  ·  {missing} weight still to take";
        }

        // A null Netto is shown as 0. N0 adds group separators with no decimals, in the current
        // culture.
        var message =
            $"Saved: {result.WeighingNumber}  ·  Empty {result.EmptyWeight:N0} kg" +
            $"  ·  Full {result.FullWeight:N0} kg  ·  Net {result.Netto.GetValueOrDefault():N0} kg";

        // The product label falls back to the code when the name is null.
        return result.ProductRemaining is not null
            ? $"{message}  ·  {result.ProductName ?? result.ProductCode} left {result.ProductRemaining:N0} {result.Uom}"
            : message;
    }

    /// <summary>
    /// Builds the receipt content from the server's result (weighing number, weights)
    /// plus the on-screen capture inputs. Tare is the empty weight and gross the full
    /// weight.
    /// </summary>
    private WeighmentSlipData BuildSlip(OfflineManualWeighResultDto result) => new()
    {
        WeighingNumber = result.WeighingNumber ?? string.Empty,
        TruckContainerNo = TruckNumber,
        ItemProduct = ProductName,
        ProductCode = ProductCode,
        CargoOwner = CargoOwnerName,
        CustomerCode = CargoOwnerCode,
        Project = Project,
        Vessel = VesselName,
        DocNo = DocumentNumber,
        DocumentType = DocumentType,
        TallyOfficer = TallyOfficer,
        DriverName = DriverName,
        WeighbridgeOfficer = WeighbridgeOfficer,
        Warehouse = _session.WarehouseCode,
        TransactionFlow = PrintTransactionFlow.WeighingService,
        Stage = PrintStage.WbIn,
        TareWeightKg = result.EmptyWeight,
        TareWeightAt = EmptyWeightAt,
        GrossWeightKg = result.FullWeight,
        GrossWeightAt = FullWeightAt,
        PrintedAt = FullWeightAt ?? EmptyWeightAt ?? DateTime.UtcNow,
        Remarks = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks
    };

    [RelayCommand]
    private async Task PrintAsync()
    {
        // Print works only on the last successful submit in this screen.
        if (_lastCompleted == null || _lastSlip == null)
        {
            _notification.ShowWarning("Submit the weighing first — there is nothing to print yet", null);
            return;
        }

        await RouteSlipAsync(_lastSlip, _lastCompleted.Id, _lastCompleted.WeighingNumber);
    }

    /// <summary>
    /// Sends one slip through the print routing. Print (the last saved weighing) and the history
    /// row's reprint both end here.
    /// </summary>
    private async Task RouteSlipAsync(WeighmentSlipData slip, Guid weighingId, string? weighingNumber)
    {
        try
        {
            // RouteAsync returning 0 means nothing was printed. HasRuleFor separates "no rule"
            // from "every printer in the rule failed".
            var printed = await _printerRouter.RouteAsync(slip) != 0;
            if (!printed)
            {
                _notification.ShowWarning(
                    _printerRouter.HasRuleFor(slip)
                        ? "Nothing printed for Weighing Service: every printer in the rule failed — check the printer and the log"
                        : "No print routing rule for Weighing Service — nothing printed",
                    null);
            }

            // The loyalty QR request goes out whenever the rule wants it, even if nothing printed.
            // A failure there is reported as a print error.
            if (_printerRouter.WantsLoyaltyQr(slip))
            {
                await _api.SendTadaLoyaltyQrAsync(weighingId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Print failed for {WeighingNumber}.", weighingNumber);
            _notification.ShowWarning($"Print error: {ex.Message}", null);
        }
    }

    #endregion

    #region Mode and clear

    [RelayCommand]
    private void SetMode(WeighingMode mode)
    {
        // Switching to a pass that the open weighing already has is ignored silently.
        if (mode == WeighingMode.EmptyWeight && !CanCaptureEmptyWeight) return;
        if (mode == WeighingMode.FullWeight && !CanCaptureFullWeight) return;
        WeighingMode = mode;
    }

    /// <summary>
    /// Clears every field of the weighing form and both weights — a fresh empty state
    /// for the next truck, after a successful submit.
    /// </summary>
    [RelayCommand]
    private void Clear()
    {
        // Mode returns to empty-weight and OpenWeighing is dropped, which makes both capture
        // buttons allowed again.
        WeighingMode = WeighingMode.EmptyWeight;

        TruckNumber = string.Empty;
        SelectedTruck = null;
        OpenWeighing = null;

        DocumentNumber = string.Empty;
        DocumentType = string.Empty;
        TallyOfficer = string.Empty;
        DriverName = string.Empty;
        WeighbridgeOfficer = string.Empty;
        SelectedServiceDocument = null;

        CargoOwnerName = string.Empty;
        CargoOwnerCode = string.Empty;
        ProductName = string.Empty;
        ProductCode = string.Empty;
        Project = string.Empty;
        VesselName = string.Empty;
        Remarks = string.Empty;

        EmptyWeightKg = 0;
        EmptyWeightAt = null;
        FullWeightKg = 0;
        FullWeightAt = null;
        NetWeightKg = 0;
    }

    #endregion

    #region History tab

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEntryFormTab))]
    [NotifyPropertyChangedFor(nameof(IsHistoryTab))]
    private bool _isHistoryTabActive;

    public bool IsEntryFormTab => !IsHistoryTabActive;
    public bool IsHistoryTab => IsHistoryTabActive;

    public ObservableCollection<OfflineManualWeighHistoryDto> HistoryItems { get; } = [];

    [ObservableProperty] private DateTime? _historyDateFrom;
    [ObservableProperty] private DateTime? _historyDateTo;
    [ObservableProperty] private string _historyTruckNumber = string.Empty;
    [ObservableProperty] private string _historyKeyword = string.Empty;
    [ObservableProperty] private bool _isHistoryLoading;
    [ObservableProperty] private string _historyStatusMessage = string.Empty;

    [RelayCommand]
    private void ShowEntryForm() => IsHistoryTabActive = false;

    [RelayCommand]
    private async Task ShowHistoryAsync()
    {
        IsHistoryTabActive = true;
        // History is fetched automatically only while the list is empty. Later visits keep the
        // earlier results until a search runs.
        if (!HistoryItems.Any())
            await LoadHistoryAsync();
    }

    [RelayCommand]
    private async Task SearchHistoryAsync() => await LoadHistoryAsync();

    [RelayCommand]
    private async Task ClearHistoryFiltersAsync()
    {
        HistoryDateFrom = null;
        HistoryDateTo = null;
        HistoryTruckNumber = string.Empty;
        HistoryKeyword = string.Empty;
        await LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        // A load already running makes further calls return without loading.
        if (IsHistoryLoading) return;
        IsHistoryLoading = true;
        HistoryStatusMessage = string.Empty;
        try
        {
            // Only the first page of 50 rows is requested.
            var items = await _api.GetOfflineManualWeighHistoryAsync(
                1, 50,
                HistoryDateFrom, HistoryDateTo,
                string.IsNullOrWhiteSpace(HistoryTruckNumber) ? null : HistoryTruckNumber.Trim(),
                string.IsNullOrWhiteSpace(HistoryKeyword) ? null : HistoryKeyword.Trim());

            // The rows are replaced only after a successful fetch. On failure the previous rows
            // stay and the error text is shown instead.
            HistoryItems.Clear();
            foreach (var item in items) HistoryItems.Add(item);
            if (!HistoryItems.Any()) HistoryStatusMessage = "No records found.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load offline weighing history");
            HistoryStatusMessage = ex.Message;
        }
        finally
        {
            IsHistoryLoading = false;
        }
    }

    /// <summary>
    /// Prints a history row again, through the same routing as Print. The row carries no capture
    /// times, so the slip is dated with the weighing date.
    /// </summary>
    [RelayCommand]
    private Task Reprint(OfflineManualWeighHistoryDto item) => RouteSlipAsync(new WeighmentSlipData
    {
        WeighingNumber = item.WeighingNumber ?? string.Empty,
        TruckContainerNo = item.TruckPlateNumber ?? string.Empty,
        ItemProduct = item.ProductName ?? string.Empty,
        ProductCode = item.ProductCode ?? string.Empty,
        CargoOwner = item.CustomerName ?? string.Empty,
        CustomerCode = item.CustomerCode ?? string.Empty,
        Project = item.Project ?? string.Empty,
        Vessel = item.VesselName ?? string.Empty,
        DocNo = item.DocumentNumber ?? string.Empty,
        DocumentType = item.DocumentType ?? string.Empty,
        Warehouse = _session.WarehouseCode ?? string.Empty,
        TransactionFlow = PrintTransactionFlow.WeighingService,
        Stage = PrintStage.WbIn,
        TareWeightKg = item.Tare ?? 0,
        GrossWeightKg = item.Bruto ?? 0,
        PrintedAt = item.WeighingDate ?? DateTime.UtcNow,
        Remarks = item.Remarks,
        IsReprint = true
    }, item.Id, item.WeighingNumber);

    #endregion
}
