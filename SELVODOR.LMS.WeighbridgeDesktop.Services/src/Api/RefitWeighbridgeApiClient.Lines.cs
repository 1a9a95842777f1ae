/*
 * Lists, creates, updates and deletes weighbridge lines through the Refit client. Create and
 * update return only the Id of the record the server sends back, and Unwrap throws if that record
 * is missing.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<List<WeighbridgeLineDto>> GetLinesAsync(string? warehouseCode = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetLinesAsync(warehouseCode, ct));

    public async Task<Guid> CreateLineAsync(WeighbridgeLineRequestDto request, CancellationToken ct = default)
    {
        var response = await _refit.CreateLineAsync(request, ct);
        return Unwrap(response).Id;
    }

    public async Task<Guid> UpdateLineAsync(Guid id, WeighbridgeLineRequestDto request, CancellationToken ct = default)
    {
        var response = await _refit.UpdateLineAsync(id, request, ct);
        return Unwrap(response).Id;
    }

    public async Task DeleteLineAsync(Guid id, CancellationToken ct = default)
    {
        var response = await _refit.DeleteLineAsync(id, ct);
        // Any response data is ignored; only a false status raises LmsApiException.
        ThrowIfFailure(response.Meta);
    }
}
