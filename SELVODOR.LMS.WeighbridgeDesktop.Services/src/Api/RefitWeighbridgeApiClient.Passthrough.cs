/*
 * Forwards entry-pass detail loading, allocation checks and the loyalty QR request to the Refit
 * client.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<EntryPassLoadDetailsDto?> LoadEntryPassDetailsAsync(WeighInLoadDetailsRequest request, CancellationToken ct = default)
    {
        var response = await _refit.LoadEntryPassDetailsAsync(request, ct);
        return UnwrapNullable(response);
    }

    public async Task<AllocationProgressDto?> CheckAllocationAsync(string entryPassCode, decimal pendingNetto, CancellationToken ct = default)
    {
        // The code and pending netto are wrapped into an AllocationProgressRequest; a successful
        // reply without data gives null.
        var response = await _refit.CheckAllocationAsync(
            new AllocationProgressRequest { EntryPassCode = entryPassCode, PendingNetto = pendingNetto }, ct);
        return UnwrapNullable(response);
    }

    public async Task SendTadaLoyaltyQrAsync(Guid weighingId, CancellationToken ct = default)
    {
        // An empty weighing id returns without calling the server.
        if (weighingId == Guid.Empty)
        {
            return;
        }

        // The body is an anonymous object with one WeighingId property, and the response is not
        // inspected, so a failed status does not throw here.
        await _refit.SendTadaLoyaltyQrAsync(new { WeighingId = weighingId }, ct);
    }
}
