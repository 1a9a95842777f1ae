/*
 * Loads an entry pass for weigh-in by forwarding the request to the Refit client and unpacking the
 * record with Unwrap, which throws on a failed status or an empty record.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<EntryPassLoadDto> LoadEntryPassAsync(WeighInLoadRequest request, CancellationToken ct = default)
    {
        var response = await _refit.LoadEntryPassAsync(request, ct);
        return Unwrap(response);
    }
}
