/*
 * Sends operator activity events to the server and reads them back for a time range, both through
 * the Refit client.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Text.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed partial class RefitWeighbridgeApiClient
{
    /// <summary>
    /// Melaporkan kejadian operator ke API — daftar kosong tidak
    /// menghubungi server. Kegagalan di sisi server dilempar sebagai
    /// pengecualian.
    /// </summary>
    public async Task RecordActivityAsync(
        IReadOnlyList<ActivityLogRequestDto> events, CancellationToken ct = default)
    {
        // A null list is handled like an empty one and returns without a call.
        if (events is null || events.Count == 0)
        {
            return;
        }

        var response = await _refit.RecordActivityAsync(events, ct);
        ThrowIfFailure(response.Meta);
    }

    public async Task<List<ActivityLogDto>> GetActivityAsync(
        DateTime fromUtc, DateTime toUtc, string eventKind, bool overridesOnly,
        string? warehouseCode = null, int limit = 500, CancellationToken ct = default)
    {
        var response = await _refit.GetActivityAsync(
            fromUtc, toUtc, eventKind, overridesOnly, warehouseCode, limit, ct);
        // Meta.Status is not checked here, so a failed response without records gives an empty
        // list instead of an exception; limit defaults to 500 and is passed through unchanged.
        return response.Data?.Records?.ToList() ?? [];
    }
}
