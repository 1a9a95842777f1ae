/*
 * Wraps the detach weighing calls of the Refit client: a lookup of an open phase-1 record by
 * container, two list reads, and weigh-in and weigh-out submissions for phase 1 and phase 2. Each
 * call forwards its arguments unchanged and unpacks the envelope with the shared helpers in the
 * main part of this class, so a failed status throws LmsApiException. The container lookup is the
 * only one that checks the status itself.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<DetachPairLookupDto?> GetOpenPhase1ByContainerAsync(string containerNo, CancellationToken ct = default)
    {
        var response = await _refit.GetOpenPhase1ByContainerAsync(containerNo, ct);
        // A false status gives null instead of an exception, and a true status with no Data or
        // Record also gives null.
        return response.Meta.Status ? response.Data?.Record : null;
    }

    public async Task<List<OpenDetachWeighingDto>> GetOpenDetachWeighingsAsync(CancellationToken ct = default) =>
        UnwrapList(await _refit.GetOpenDetachWeighingsAsync(ct));

    public async Task<List<PairablePhase1ContainerDto>> GetPairablePhase1ContainersAsync(CancellationToken ct = default) =>
        UnwrapList(await _refit.GetPairablePhase1ContainersAsync(ct));

    public async Task<WeighInResultDto> SubmitDetachPhase1WeighInAsync(DetachPhase1WeighInRequest request, CancellationToken ct = default) =>
        Unwrap(await _refit.SubmitDetachPhase1WeighInAsync(request, ct));

    public async Task<WeighOutResultDto> SubmitDetachPhase1WeighOutAsync(DetachPhase1WeighOutRequest request, CancellationToken ct = default) =>
        Unwrap(await _refit.SubmitDetachPhase1WeighOutAsync(request, ct));

    public async Task<TareLogCreatedDto> SubmitDetachPhase2WeighInAsync(DetachPhase2WeighInRequest request, CancellationToken ct = default) =>
        Unwrap(await _refit.SubmitDetachPhase2WeighInAsync(request, ct));

    public async Task<WeighOutResultDto> SubmitDetachPhase2WeighOutAsync(DetachPhase2WeighOutRequest request, CancellationToken ct = default) =>
        Unwrap(await _refit.SubmitDetachPhase2WeighOutAsync(request, ct));
}
