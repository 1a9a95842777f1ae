/*
 * Calls the identity service through a Refit client and unwraps the `LmsResponse` envelope around
 * each result. A failed envelope is logged and turned into an `LmsApiException`, and a missing
 * record becomes an `InvalidOperationException`. Login, token refresh and user detail pass those
 * exceptions to the caller. `HasPermissionAsync` catches everything and reports a three-way answer
 * instead.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api.Identity;

public sealed class RefitIdentityApiClient : IIdentityApiClient
{
    private readonly IIdentityRefitClient _refit;
    private readonly ILogger<RefitIdentityApiClient> _logger;

    public RefitIdentityApiClient(IIdentityRefitClient refit, ILogger<RefitIdentityApiClient> logger)
    {
        _refit = refit;
        _logger = logger;
    }

    public async Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        var envelope = await _refit.LoginAsync(request, ct);
        return Unwrap(envelope);
    }

    public async Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        var envelope = await _refit.RefreshTokenAsync(new RefreshTokenRequest { RefreshToken = refreshToken }, ct);
        return Unwrap(envelope);
    }

    public async Task<UserDetailDto> GetUserDetailAsync(string userId, CancellationToken ct = default)
    {
        var envelope = await _refit.GetUserDetailAsync(userId, ct);
        return Unwrap(envelope);
    }

    public async Task<bool?> HasPermissionAsync(
        string permissionCode,
        string? accessToken = null,
        CancellationToken ct = default)
    {
        // A blank code is denied outright, with no request made.
        if (string.IsNullOrWhiteSpace(permissionCode))
        {
            return false;
        }

        try
        {
            var code = permissionCode.Trim();
            // With a token, it is sent as an explicit Bearer header so the check runs as that
            // user; without one, the plain call is used.
            var envelope = string.IsNullOrWhiteSpace(accessToken)
                ? await _refit.HasPermissionAsync(code, ct)
                : await _refit.HasPermissionAsAsync(code, $"Bearer {accessToken.Trim()}", ct);
            return Unwrap(envelope).IsGranted;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read permission {Permission} from the identity service.", permissionCode);
            // Any failure, including an envelope error thrown by `Unwrap`, gives null, so callers
            // can tell "could not check" apart from a refusal (false).
            return null;
        }
    }

    private T Unwrap<T>(LmsResponse<T> envelope) where T : class
    {
        // Only an explicit false status counts as an error; any other status goes on to read the
        // record.
        if (envelope.Meta.Status is false)
        {
            _logger.LogWarning(
                "Identity API error [{Code}]: {Message}",
                envelope.Meta.Code,
                envelope.Meta.Message);
            throw new LmsApiException(
                envelope.Meta.CorrelationId,
                envelope.Meta.Code,
                envelope.Meta.Message,
                envelope.Meta.ExceptionMessage);
        }

        if (envelope.Data.Record is not { } record)
        {
            /// <summary>
            /// This message is used for every call that goes through `Unwrap`, not only login.
            /// </summary>
            throw new InvalidOperationException("Login succeeded but Data.Record is null.");
        }

        return record;
    }
}
