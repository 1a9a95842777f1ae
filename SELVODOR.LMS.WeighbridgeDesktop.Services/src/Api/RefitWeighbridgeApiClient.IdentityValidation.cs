/*
 * Three lookups: tare history for a plate, the charge of a weighing and the plan behind an entry
 * pass. Each uses UnwrapNullable, so a failed status throws while a successful response without
 * data gives null.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<TareHistoryDto?> CheckTareHistoryAsync(string plateNumber, Guid? excludeWeighingId = null, CancellationToken ct = default)
    {
        // excludeWeighingId is passed through as given, null included.
        var response = await _refit.CheckTareHistoryAsync(plateNumber, excludeWeighingId, ct);
        return UnwrapNullable(response);
    }

    public async Task<WeighingChargeDto?> GetWeighingChargeAsync(Guid weighingId, CancellationToken ct = default)
    {
        var response = await _refit.GetWeighingChargeAsync(weighingId, ct);
        return UnwrapNullable(response);
    }

    public async Task<WeighmentPlanDto?> GetPlanByEntryPassAsync(string code, CancellationToken ct = default)
    {
        var response = await _refit.GetPlanByEntryPassAsync(code, ct);
        return UnwrapNullable(response);
    }
}
