/*
 * Wraps the transaction endpoints: manual weighing online and offline, lookup by entry pass for
 * weight correction, the two-phase weigh-in and first and second weighing, plate recognition and
 * gate pass release. Methods returning a non-nullable DTO use Unwrap and throw when the record is
 * missing. The open manual weighing and the entry-pass lookup use UnwrapNullable and give null
 * instead. The history list falls back to empty, and the gate pass release only checks the status.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    // ManualWeigh
    public async Task<WeighingTransactionDto> CreateManualWeighAsync(ManualWeighRequest request, CancellationToken ct = default)
    {
        var response = await _refit.CreateManualWeighAsync(request, ct);
        return Unwrap(response);
    }

    /// <summary>
    /// Unlike GetHistoryAsync, the dates go through unchanged as DateTime values and page comes
    /// before limit; defaults are page 1 and 50 rows.
    /// </summary>
    public async Task<List<OfflineManualWeighHistoryDto>> GetOfflineManualWeighHistoryAsync(
        int page = 1, int limit = 50, DateTime? dateFrom = null, DateTime? dateTo = null,
        string? truckNumber = null, string? keyword = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetOfflineManualWeighHistoryAsync(page, limit, dateFrom, dateTo, truckNumber, keyword, ct));

    public async Task<OpenManualWeighDto?> GetOpenManualWeighAsync(string truckNumber, CancellationToken ct = default)
    {
        var response = await _refit.GetOpenManualWeighAsync(truckNumber, ct);
        // No open manual weighing for the truck gives null rather than an exception; a failed
        // status still throws.
        return UnwrapNullable(response);
    }

    public async Task<OfflineManualWeighResultDto> CreateOfflineManualWeighAsync(
        OfflineManualWeighRequest request, CancellationToken ct = default)
    {
        var response = await _refit.CreateOfflineManualWeighAsync(request, ct);
        return Unwrap(response);
    }

    // Weight correction
    public async Task<WeighingTransactionDto?> GetTransactionByEntryPassAsync(string code, CancellationToken ct = default)
    {
        var response = await _refit.GetTransactionByEntryPassAsync(code, ct);
        return UnwrapNullable(response);
    }

    // Two-Phase
    public async Task<WeighingTransactionDto> SubmitWeighInAsync(WeighInSubmitRequest request, CancellationToken ct = default)
    {
        var response = await _refit.SubmitWeighInAsync(request, ct);
        return Unwrap(response);
    }

    public async Task<WeighingTransactionDto> CreateFirstWeighAsync(FirstWeighRequest request, CancellationToken ct = default)
    {
        var response = await _refit.CreateFirstWeighAsync(request, ct);
        return Unwrap(response);
    }

    public async Task<PlateRecognitionResultDto> RecognizePlateAsync(PlateRecognitionRequest request, CancellationToken ct = default)
    {
        var response = await _refit.RecognizePlateAsync(request, ct);
        return Unwrap(response);
    }

    /// <summary>
    /// Unwrap throws if the server confirms success but sends no transaction back, so the result is
    /// never null.
    /// </summary>
    public async Task<WeighingTransactionDto> CompleteSecondWeighAsync(SecondWeighRequest request, CancellationToken ct = default)
    {
        var response = await _refit.CompleteSecondWeighAsync(request, ct);
        return Unwrap(response);
    }

    /// <summary>
    /// Only the status is checked; any data in the response is ignored.
    /// </summary>
    public async Task ReleaseGatePassAsync(GatePassRequest request, CancellationToken ct = default)
    {
        var response = await _refit.ReleaseGatePassAsync(request, ct);
        ThrowIfFailure(response.Meta);
    }
}
