using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// HTTP client contract for the LMS API's weighbridge endpoints — implemented
/// in Core.Services (owns wrapper/error-mapping/auth/DTO logic); takes a DI
/// <see cref="System.Net.Http.HttpClient"/> configured by the host.
/// </summary>
public interface IWeighbridgeApiClient
{
    /// <summary>
    /// Loads the entry pass for the weigh-in tab. The details call below returns the fuller record.
    /// </summary>
    Task<EntryPassLoadDto> LoadEntryPassAsync(WeighInLoadRequest request, CancellationToken ct = default);
    Task<EntryPassLoadDetailsDto> LoadEntryPassDetailsAsync(WeighInLoadDetailsRequest request, CancellationToken ct = default);
    /// <summary>Plan-allocation progress for the gate-in weigh-in readout/block (WeighbridgeController.CheckAllocation — per-call preview, nothing recorded; the plan-vs-allocation counterpart of CheckTareHistoryAsync).</summary>
    Task<AllocationProgressDto> CheckAllocationAsync(string entryPassCode, decimal pendingNetto, CancellationToken ct = default);
    /// <summary>
    /// Records the weigh-in. Allocation and tare checks are previews only and record nothing before
    /// this call.
    /// </summary>
    Task<WeighingTransactionDto> SubmitWeighInAsync(WeighInSubmitRequest request, CancellationToken ct = default);
    /// <summary>
    /// The result is compared against the expected plate. A mismatch leads to
    /// IPlateBypassDialogService.
    /// </summary>
    Task<PlateRecognitionResultDto> RecognizePlateAsync(PlateRecognitionRequest request, CancellationToken ct = default);
    /// <summary>
    /// excludeWeighingId leaves out the weighing being edited, so it is not compared against its
    /// own tare.
    /// </summary>
    Task<TareHistoryDto> CheckTareHistoryAsync(string plateNumber, Guid? excludeWeighingId = null, CancellationToken ct = default);
    /// <summary>
    /// Read by weighing id after a transaction exists.
    /// </summary>
    Task<WeighingChargeDto> GetWeighingChargeAsync(Guid weighingId, CancellationToken ct = default);

    /// <summary>
    /// Resolves the plan by entry-pass code before the first weigh.
    /// </summary>
    Task<WeighmentPlanDto> GetPlanByEntryPassAsync(string code, CancellationToken ct = default);
    /// <summary>
    /// Opens the transaction. The backend refuses it unless the Holland sensor guard passes.
    /// </summary>
    Task<WeighingTransactionDto> CreateFirstWeighAsync(FirstWeighRequest request, CancellationToken ct = default);
    /// <summary>
    /// Closes the transaction that CreateFirstWeighAsync opened.
    /// </summary>
    Task<WeighingTransactionDto> CompleteSecondWeighAsync(SecondWeighRequest request, CancellationToken ct = default);

    // GateController (api.exe fast API, MainApi_Doc sayfa 16-28):
    // /api/v5/gate — body {code, type:"plan", warehouse, vehicleTag,
    // vehicleType}, Unified gate response. No auth (CORS-only); HTTP 200
    // on success OR business rejection (AS_568001/568002/568006 — see
    // GateControllerErrorCodes), so POST success here still needs explicit
    // result.success==true verification before acting on the gate result.
    Task ReleaseGatePassAsync(GatePassRequest request, CancellationToken ct = default);

    // Manual gate-in — WTB "Generate gate pass" in Manual Mode. Calls
    // POST /api/v5/gate (create-gate-pass serverda / create-manual-gate), PUSULA
    // excel: no entrypass — {warehouse, vehicle info, bulk products x N}.
    // Ayrı endpoint değil — aynı POST /api/v5/gate; "GatePass" adı eski isim.
    Task<WeighingTransactionDto> CreateManualWeighAsync(ManualWeighRequest request, CancellationToken ct = default);

    // Loading-point dropdown (api.exe RefWarehouseController — standard
    // ASP.NET envelope {code,data{...}} unlike the weighbridge controller's
    // own Api405Transaction):
    //   /api/v5/reference/warehouse/{wh}/storages             → SLC (depoları)
    //   /api/v5/reference/warehouse/{wh}/{storage}/products  → SLC (yüklenen ürünler)
    // Warehouse-scoped — parametre adı {warehouse}, kod DEĞİL. Validasyon
    // backend'de (gate çıkışlarıyla aynı katman); eksik warehouse 404.
    Task<List<StorageOptionDto>> GetStorageOptionsAsync(string warehouseCode, string? productCode = null, CancellationToken ct = default);
    /// <summary>
    /// A null storageCode means no storage filter. Pass the selected storage code to narrow the
    /// list.
    /// </summary>
    Task<List<LoadingPointOptionDto>> GetLoadingPointOptionsAsync(string warehouseCode, string? storageCode = null, CancellationToken ct = default);

    /// <summary>
    /// Destination-city search for the plan-vs-actual destination validation —
    /// api.exe refCityOfCountryController. Controller routing is path-based:
    /// POST /api/v5/reference/refCityOfCountry/<segment>, where
    /// <c>list</c> returns filtered page rows, while <c>countAll</c> /
    /// <c>count</c> return the matching-row count.
    /// Search body <c>{"parameter":{"Name":"..", "NameEng":"..",
    /// "CountyCode":"CN"}}</c> — partial name filter + country fixed to
    /// China (weighbridge is China-only). Both name languages are sent: the
    /// operator types the Latin name, whose transliteration may differ from
    /// NameEng. SearchTerm is 3+ chars enforced client-side (trim>=3,
    /// debounced) to keep backend scans cheap.
    /// </summary>
    Task<List<CityOptionDto>> SearchCitiesAsync(string searchTerm, CancellationToken ct = default);

    /// <summary>
    /// Customer-scoped dropdown (WTB-only, Manuel giriş): the customer's own
    /// saved delivery addresses for the Department/Address combo. Live API:
    /// GET /api/v5/refCustomerShippingAddress/{customerId} — 404
    /// "Currently No Shipping Address" when the customer has none (empty
    /// result here, custom TextBox stays usable); customer Guid = WB box
    /// Customer value.
    /// </summary>
    Task<List<CustomerShippingAddressOptionDto>> GetCustomerShippingAddressesAsync(Guid customerId, CancellationToken ct = default);

    // Reference/UomController /uoms (api.exe): platform-wide unit-of-measure
    // catalog for the bulk-weigh unit dropdown — no warehouse scope.
    Task<List<UomOptionDto>> GetUomOptionsAsync(CancellationToken ct = default);

    // Reference/ServiceDocument/filter-by-filter-criteria (api.exe):
    // warehouse-delivery-order-> status=0/insufficientQuantity=0,
    // pagination {pageNumber,pageSize}, returns {rows, total}.
    // Optional searchTerm filters on DocumentCode server-side;
    // includeExhausted maps to insufficientQuantity and defaults false.
    Task<List<ServiceDocumentOptionDto>> GetServiceDocumentOptionsAsync(string? searchTerm = null, bool includeExhausted = false, string? warehouseCode = null, CancellationToken ct = default);

    // Reference/ProductRegistrationController — truck options with an
    // optional SearchTerm for plate contains search
    // (Number/TrackNumber/TrackNumber2).
    Task<List<TruckOptionDto>> GetTruckOptionsAsync(string? searchTerm = null, CancellationToken ct = default);

    /// <summary>
    /// Looks up by truck number a manual weigh that is still open.
    /// </summary>
    Task<OpenManualWeighDto> GetOpenManualWeighAsync(string truckNumber, CancellationToken ct = default);
    /// <summary>
    /// Needs an existing weighing id.
    /// </summary>
    Task SendTadaLoyaltyQrAsync(Guid weighingId, CancellationToken ct = default);
    /// <summary>
    /// Offline manual path, which uses its own request and result types.
    /// </summary>
    Task<OfflineManualWeighResultDto> CreateOfflineManualWeighAsync(OfflineManualWeighRequest request, CancellationToken ct = default);
    /// <summary>
    /// Paged read. page starts at 1, and null filters are left unapplied.
    /// </summary>
    Task<List<OfflineManualWeighHistoryDto>> GetOfflineManualWeighHistoryAsync(int page = 1, int limit = 50, DateTime? dateFrom = null, DateTime? dateTo = null, string? truckNumber = null, string? keyword = null, CancellationToken ct = default);

    /// <summary>
    /// Same entry-pass code as GetPlanByEntryPassAsync, but returns the transaction instead of the
    /// plan.
    /// </summary>
    Task<WeighingTransactionDto> GetTransactionByEntryPassAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// Bridge-only hardware config: SELVODOR.Hardware.HardwareConfig.ID (NOT an EntryCardCode string).
    /// </summary>
    Task<HardwareConfigDto> GetHardwareConfigAsync(int bridgeId, CancellationToken ct = default);

    /// <summary>
    /// Re-POSTs the exact KBS body stored at gate-1 (Manual Mode "Resend"
    /// button, Weigh In tab meeting 27-28 May 2026). The button only exists
    /// when the last gate-1 POST ended Exception/Unknown — calling this
    /// without a stored request for the weighing id is a caller bug.
    /// </summary>
    Task<KbsResendResult> ResendKbsAsync(Guid weighingId, CancellationToken ct = default);

    /// <summary>
    /// The sensor's CURRENT published state/lifecycle/busy/lastError/updatedAt,
    /// for the per-bay readout.
    /// </summary>
    Task<SensorStatusDto> GetSensorStatusAsync(string sensorId, CancellationToken ct = default);

    /// <summary>Warehouse-scoped variant of the sensor status read.</summary>
    Task<SensorStatusDto> GetSensorStatusAsync(string sensorId, string warehouseCode, CancellationToken ct = default);

    /// <summary>
    /// Opens a sensor session. The returned status reflects the state after the start.
    /// </summary>
    Task<SensorStatusDto> StartSensorSessionAsync(SensorEventRequest request, CancellationToken ct = default);
    /// <summary>
    /// Closes the session started with the same request shape.
    /// </summary>
    Task<SensorStatusDto> StopSensorSessionAsync(SensorEventRequest request, CancellationToken ct = default);

    /// <summary>
    /// GET /api/v5/weighbridgeLine filtered by warehouse — the line registry
    /// lives entirely in our DB.
    /// </summary>
    Task<List<WeighbridgeLineDto>> GetLinesAsync(string? warehouseCode = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the new line's Guid.
    /// </summary>
    Task<Guid> CreateLineAsync(WeighbridgeLineRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// Returns the id of the updated line.
    /// </summary>
    Task<Guid> UpdateLineAsync(Guid id, WeighbridgeLineRequestDto request, CancellationToken ct = default);
    /// <summary>
    /// Removes the line from the registry. Bridges assigned to it no longer resolve to it.
    /// </summary>
    Task DeleteLineAsync(Guid id, CancellationToken ct = default);

    // Weighing history (GET /api/v5/weighbridge/history) — the weigh-out
    // tab's own backend fetch and any Weighing History / Report view.
    Task<PagedResult<WeighingHistoryDto>> GetHistoryAsync(int page = 1, int limit = 20, DateTime? dateFrom = null, DateTime? dateTo = null, string? keyword = null, OperationMode? operationMode = null, string? warehouseCode = null, string? gateArea = null, CancellationToken ct = default);

    /// <summary>
    /// The SAME container's still-open Phase
    /// 1 record (trailer number / gross weight / weigh-in time) for the
    /// Container+Trailer pairing hint — the Phase 2 → Phase 1 link is the
    /// container number.
    /// </summary>
    Task<DetachPairLookupDto> GetOpenPhase1ByContainerAsync(string containerNo, CancellationToken ct = default);

    /// <summary>
    /// Warehouse-scoped open detach weighings for the weigh-in tab's
    /// read-only history pane, with their pairing status.
    /// </summary>
    Task<List<OpenDetachWeighingDto>> GetOpenDetachWeighingsAsync(CancellationToken ct = default);

    /// <summary>
    /// Phase 1 containers whose Phase 2 is still possible — the right
    /// column's empty/half-state source.
    /// </summary>
    Task<List<PairablePhase1ContainerDto>> GetPairablePhase1ContainersAsync(CancellationToken ct = default);

    /// <summary>
    /// Detach waybridge Phase 1 weigh-in — no weighmentPlanId, TRUCK tare
    /// save, warehouse-scoped request body.
    /// </summary>
    Task<WeighInResultDto> SubmitDetachPhase1WeighInAsync(DetachPhase1WeighInRequest request, CancellationToken ct = default);

    /// <summary>
    /// Detach Phase 1 weigh-out — terminates the Phase 1 record ("close").
    /// </summary>
    Task<WeighOutResultDto> SubmitDetachPhase1WeighOutAsync(DetachPhase1WeighOutRequest request, CancellationToken ct = default);

    /// <summary>
    /// Detach Phase 2 weigh-in — PAYLOAD tare save.
    /// </summary>
    Task<TareLogCreatedDto> SubmitDetachPhase2WeighInAsync(DetachPhase2WeighInRequest request, CancellationToken ct = default);

    /// <summary>
    /// Detach Phase 2 weigh-out — the final NET confirmation.
    /// </summary>
    Task<WeighOutResultDto> SubmitDetachPhase2WeighOutAsync(DetachPhase2WeighOutRequest request, CancellationToken ct = default);

    /// <summary>
    /// Usage-activity log ship — batch POST.
    /// </summary>
    Task RecordActivityAsync(IReadOnlyList<ActivityLogRequestDto> events, CancellationToken ct = default);

    /// <summary>
    /// Read of backend activity rows in a UTC time window, filtered by event
    /// kind and optionally overrides only, warehouse-scoped.
    /// </summary>
    Task<List<ActivityLogDto>> GetActivityAsync(DateTime fromUtc, DateTime toUtc, string eventKind, bool overridesOnly, string? warehouseCode = null, int limit = 500, CancellationToken ct = default);
}
