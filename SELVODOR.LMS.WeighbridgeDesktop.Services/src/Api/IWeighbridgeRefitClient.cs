/*
 * Declares the weighbridge desktop's HTTP calls as a Refit interface. Refit builds each method
 * into a request: the verb and path come from the attribute, route placeholders are filled from
 * parameters of the same name, the [Body] argument is serialized as the request body, and [Query]
 * arguments become query-string pairs. Every method returns an LmsResponse or
 * LmsRecordListResponse envelope and takes a CancellationToken, which Refit passes through to the
 * send. The interface-level "Authorization: Bearer" header goes out on every call; when Refit's
 * AuthorizationHeaderValueGetter is set in the client settings, Refit appends the token after that
 * scheme.
 */
using System.Net.Http.Headers;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using Refit;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

/// <summary>
/// Typed client for the LMS weighbridge HTTP surface.
///
/// Every endpoint path carries the `/api/...` leading slash explicitly.
/// </summary>
[Headers("Authorization: Bearer")]
public interface IWeighbridgeRefitClient
{
    /// <summary>
    /// The WeighInLoadRequest is serialized as the JSON body of a POST, and the reply envelope
    /// carries an EntryPassLoadDto.
    /// </summary>
    [Post("/api/weighbridge/weigh-in/load")]
    Task<LmsResponse<EntryPassLoadDto>> LoadEntryPassAsync(
        [Body] WeighInLoadRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// This posts to a sub-path of the load endpoint with its own request type, and it returns the
    /// fuller EntryPassLoadDetailsDto rather than the load summary.
    /// </summary>
    [Post("/api/weighbridge/weigh-in/load/details")]
    Task<LmsResponse<EntryPassLoadDetailsDto>> LoadEntryPassDetailsAsync(
        [Body] WeighInLoadDetailsRequest request,
        CancellationToken ct = default);

    [Post("/api/weighbridge/weigh-in/submit")]
    Task<LmsResponse<WeighingTransactionDto>> SubmitWeighInAsync(
        [Body] WeighInSubmitRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// The weighingId Guid fills the {weighingId} placeholder by name, so renaming the parameter
    /// without the placeholder would break the route.
    /// </summary>
    [Get("/api/weighbridge/weighing/charge/{weighingId}")]
    Task<LmsResponse<WeighingChargeDto>> GetWeighingChargeAsync(
        Guid weighingId,
        CancellationToken ct = default);

    /// <summary>
    /// plateNumber goes into the path, so Refit escapes characters such as spaces.
    /// excludeWeighingId is a query pair that Refit leaves out when it is null.
    /// </summary>
    [Get("/api/weighbridge/weighing/check-tare-history/{plateNumber}")]
    Task<LmsResponse<TareHistoryDto>> CheckTareHistoryAsync(
        string plateNumber,
        [Query] Guid? excludeWeighingId = null,
        CancellationToken ct = default);

    /// <summary>
    /// The entry-pass code is placed in the path rather than the query, so it is escaped as a path
    /// segment.
    /// </summary>
    [Get("/api/weighbridge/weigh-in/plan/{code}")]
    Task<LmsResponse<WeighmentPlanDto>> GetPlanByEntryPassAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// The first weigh posts to the weigh-in root. The second weigh (CompleteSecondWeighAsync)
    /// posts to weigh-out, and both return the same WeighingTransactionDto.
    /// </summary>
    [Post("/api/weighbridge/weigh-in")]
    Task<LmsResponse<WeighingTransactionDto>> CreateFirstWeighAsync([Body] FirstWeighRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/plate/recognize")]
    Task<LmsResponse<PlateRecognitionResultDto>> RecognizePlateAsync([Body] PlateRecognitionRequest request, CancellationToken ct = default);

    /// <summary>
    /// warehouseCode is always sent. productCode is added to the query only when it is not null.
    /// </summary>
    [Get("/api/weighbridge/weigh-in/storage-options")]
    Task<LmsResponse<StorageOptionDto>> GetStorageOptionsAsync([Query] string warehouseCode, [Query] string? productCode = null, CancellationToken ct = default);

    /// <summary>
    /// This has the same shape as the storage options call. storageCode is an optional query pair
    /// beside the required warehouseCode.
    /// </summary>
    [Get("/api/weighbridge/weigh-in/loading-point-options")]
    Task<LmsResponse<LoadingPointOptionDto>> GetLoadingPointOptionsAsync([Query] string warehouseCode, [Query] string? storageCode = null, CancellationToken ct = default);

    [Post("/api/weighbridge/weigh-out/allocation-progress")]
    Task<LmsResponse<AllocationProgressDto>> CheckAllocationAsync([Body] AllocationProgressRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/weigh-out")]
    Task<LmsResponse<WeighingTransactionDto>> CompleteSecondWeighAsync([Body] SecondWeighRequest request, CancellationToken ct = default);

    /// <summary>
    /// The payload is typed as object, so callers get the envelope but no typed result.
    /// </summary>
    [Post("/api/weighbridge/weigh-out/gate-pass")]
    Task<LmsResponse<object>> ReleaseGatePassAsync([Body] GatePassRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/weigh-out/manual")]
    Task<LmsResponse<WeighingTransactionDto>> CreateManualWeighAsync([Body] ManualWeighRequest request, CancellationToken ct = default);

    /// <summary>
    /// page and limit are nullable with defaults of 1 and 50. Passing null removes them from the
    /// query, as it does for the date, truck and keyword filters.
    /// </summary>
    [Get("/api/weighbridge/weigh-out/offline-manual")]
    Task<LmsResponse<OfflineManualWeighHistoryDto>> GetOfflineManualWeighHistoryAsync(
        [Query] int? page = 1,
        [Query] int? limit = 50,
        [Query] DateTime? dateFrom = null,
        [Query] DateTime? dateTo = null,
        [Query] string? truckNumber = null,
        [Query] string? keyword = null,
        CancellationToken ct = default);

    /// <summary>
    /// This uses the same path as the history GET above but with POST, creating an offline manual
    /// weighing from the request body.
    /// </summary>
    [Post("/api/weighbridge/weigh-out/offline-manual")]
    Task<LmsResponse<OfflineManualWeighResultDto>> CreateOfflineManualWeighAsync([Body] OfflineManualWeighRequest request, CancellationToken ct = default);

    [Get("/api/weighbridge/weigh-out/transaction/{code}")]
    Task<LmsResponse<WeighingTransactionDto>> GetTransactionByEntryPassAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// The whole list is serialized as one JSON array body, so a batch of events goes in a single
    /// request.
    /// </summary>
    [Post("/api/weighbridge/WeighingActivityLog/record")]
    Task<LmsResponse<object>> RecordActivityAsync([Body] IReadOnlyList<ActivityLogRequestDto> events, CancellationToken ct = default);

    /// <summary>
    /// eventKind and warehouseCode have no defaults, so every caller must pass them, even as null.
    /// overridesOnly is always sent as true or false. The limit key is sent as "Limit" because
    /// Refit uses the parameter name as written.
    /// </summary>
    [Get("/api/weighbridge/WeighingActivityLog/list")]
    Task<LmsResponse<ActivityLogDto>> GetActivityAsync(
        [Query] DateTime fromUtc,
        [Query] DateTime toUtc,
        [Query] string? eventKind,
        [Query] bool overridesOnly,
        [Query] string? warehouseCode,
        [Query] int Limit,
        CancellationToken ct = default);

    /// <summary>
    /// bridgeId is an int and is written directly into the path segment.
    /// </summary>
    [Get("/api/weighbridge/hardware-config/{bridgeId}")]
    Task<LmsResponse<HardwareConfigDto>> GetHardwareConfigAsync(int bridgeId, CancellationToken ct = default);

    /// <summary>
    /// This POST has no body; the weighing id in the path is all the server receives.
    /// </summary>
    [Post("/api/weighbridge/Weighing/{weighingId}/resend-kbs")]
    Task<LmsResponse<KbsResendResultDto>> ResendKbsAsync(Guid weighingId, CancellationToken ct = default);

    [Get("/api/weighbridge/Sensor/get-by-sensor-id/{sensorId}")]
    Task<LmsResponse<SensorStatusDto>> GetSensorStatusAsync(string sensorId, [Query] string? warehouseCode = null, CancellationToken ct = default);

    /// <summary>
    /// The start and stop calls share SensorEventRequest and return SensorStatusDto.
    /// </summary>
    [Post("/api/weighbridge/com/startTimbangWB")]
    Task<LmsResponse<SensorStatusDto>> StartSensorSessionAsync([Body] SensorEventRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/com/stopTimbangWB")]
    Task<LmsResponse<SensorStatusDto>> StopSensorSessionAsync([Body] SensorEventRequest request, CancellationToken ct = default);

    [Get("/api/weighbridge/config/lines")]
    Task<LmsResponse<WeighbridgeLineDto>> GetLinesAsync([Query] string? warehouseCode = null, CancellationToken ct = default);

    /// <summary>
    /// Create and update send the same WeighbridgeLineRequestDto, and both return only a
    /// WeighbridgeLineIdDto.
    /// </summary>
    [Post("/api/weighbridge/config/lines")]
    Task<LmsResponse<WeighbridgeLineIdDto>> CreateLineAsync([Body] WeighbridgeLineRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// The line id travels in the path, while the changed fields travel in the body.
    /// </summary>
    [Put("/api/weighbridge/config/lines/{id}")]
    Task<LmsResponse<WeighbridgeLineIdDto>> UpdateLineAsync(Guid id, [Body] WeighbridgeLineRequestDto request, CancellationToken ct = default);

    [Delete("/api/weighbridge/config/lines/{id}")]
    Task<LmsResponse<WeighbridgeLineIdDto>> DeleteLineAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// The Limit, Page and OrderBy query keys keep their capitalised names. dateFrom and dateTo
    /// come after the token and are strings, so callers must name them and choose the date format.
    /// Refit finds the CancellationToken by its type wherever it appears.
    /// </summary>
    [Get("/api/weighbridge/weighing/get-pagination-data-list")]
    Task<LmsResponse<WeighingBackendItemDto>> GetHistoryAsync(
        [Query] int? Limit = 20,
        [Query] int? Page = 1,
        [Query] string? searchTerm = null,
        [Query] string? OrderBy = null,
        [Query] string? operationMode = null,
        [Query] string? warehouseCode = null,
        [Query] string? gateArea = null,
        CancellationToken ct = default,
        [Query] string? dateFrom = null,
        [Query] string? dateTo = null);

    /// <summary>
    /// containerNo is a path segment, so container numbers are escaped before sending.
    /// </summary>
    [Get("/api/weighbridge/weighing/by-container/{containerNo}")]
    Task<LmsResponse<DetachPairLookupDto>> GetOpenPhase1ByContainerAsync(string containerNo, CancellationToken ct = default);

    [Get("/api/weighbridge/weighing/pairable-phase1")]
    Task<LmsResponse<PairablePhase1ContainerDto>> GetPairablePhase1ContainersAsync(CancellationToken ct = default);

    [Get("/api/weighbridge/weighing/open-detach")]
    Task<LmsResponse<OpenDetachWeighingDto>> GetOpenDetachWeighingsAsync(CancellationToken ct = default);

    /// <summary>
    /// The four detach calls post phase 1 and phase 2 in and out. Only the phase 2 weigh-in returns
    /// a TareLogCreatedDto; the others return weigh-in or weigh-out results.
    /// </summary>
    [Post("/api/weighbridge/weighing/detach/phase1/in")]
    Task<LmsResponse<WeighInResultDto>> SubmitDetachPhase1WeighInAsync([Body] DetachPhase1WeighInRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/weighing/detach/phase1/out")]
    Task<LmsResponse<WeighOutResultDto>> SubmitDetachPhase1WeighOutAsync([Body] DetachPhase1WeighOutRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/weighing/detach/phase2/in")]
    Task<LmsResponse<TareLogCreatedDto>> SubmitDetachPhase2WeighInAsync([Body] DetachPhase2WeighInRequest request, CancellationToken ct = default);

    [Post("/api/weighbridge/weighing/detach/phase2/out")]
    Task<LmsResponse<WeighOutResultDto>> SubmitDetachPhase2WeighOutAsync([Body] DetachPhase2WeighOutRequest request, CancellationToken ct = default);

    /// <summary>
    /// This and the next calls leave /api/weighbridge for other LMS areas; each sends its own path
    /// prefix.
    /// </summary>
    [Get("/api/organization/businessunit/logo")]
    Task<LmsResponse<BusinessUnitLogoDto>> GetBusinessUnitLogoAsync([Query] string warehouseCode, CancellationToken ct = default);

    [Get("/api/identity/File/get-view-url")]
    Task<LmsResponse<FileViewUrlDto>> GetFileViewUrlAsync([Query] string objectKey, CancellationToken ct = default);

    /// <summary>
    /// searchTerm has no default. Limit and Page are non-nullable, so they are always sent, as 25
    /// and 1 unless given.
    /// </summary>
    [Get("/api/reference/City/get-pagination-data-list")]
    Task<LmsResponse<CityOptionDto>> GetCitiesAsync(
        [Query] string? searchTerm,
        [Query] int Limit = 25,
        [Query] int Page = 1,
        CancellationToken ct = default);

    /// <summary>
    /// This returns LmsRecordListResponse rather than LmsResponse. customerId is dropped from the
    /// query when it is null.
    /// </summary>
    [Get("/api/partner/CustomerShippingAddress/get-option-list")]
    Task<LmsRecordListResponse<CustomerShippingAddressOptionDto>> GetCustomerShippingAddressesAsync(
        [Query] Guid? customerId = null,
        CancellationToken ct = default);

    [Get("/api/inventory/Uom/get-option-list")]
    Task<LmsRecordListResponse<UomOptionDto>> GetUomOptionsAsync(CancellationToken ct = default);

    /// <summary>
    /// includeExhausted and limit are non-nullable, so false and 50 are sent unless overridden.
    /// </summary>
    [Get("/api/weighbridge/service-document/options")]
    Task<LmsResponse<ServiceDocumentOptionDto>> GetServiceDocumentOptionsAsync(
        [Query] string? searchTerm = null,
        [Query] bool includeExhausted = false,
        [Query] int limit = 50,
        [Query] string? warehouseCode = null,
        CancellationToken ct = default);

    /// <summary>
    /// The body is typed object, so it is serialized from the runtime type of whatever the caller
    /// passes.
    /// </summary>
    [Post("/api/weighbridge/tada/send")]
    Task<LmsResponse<object>> SendTadaLoyaltyQrAsync([Body] object request, CancellationToken ct = default);

    /// <summary>
    /// truckNumber is a required query pair on the open sub-path of offline-manual.
    /// </summary>
    [Get("/api/weighbridge/weigh-out/offline-manual/open")]
    Task<LmsResponse<OpenManualWeighDto>> GetOpenManualWeighAsync([Query] string truckNumber, CancellationToken ct = default);

    /// <summary>
    /// limit defaults to 25 and is always sent; searchTerm is sent only when it is not null.
    /// </summary>
    [Get("/api/weighbridge/service-document/truck-options")]
    Task<LmsResponse<TruckOptionDto>> GetTruckOptionsAsync(
        [Query] string? searchTerm = null,
        [Query] int limit = 25,
        CancellationToken ct = default);
}
