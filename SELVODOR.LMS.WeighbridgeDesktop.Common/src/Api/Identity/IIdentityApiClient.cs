/*
 * Declares the identity calls: login, token refresh, user detail lookup and a single permission
 * check.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;

public interface IIdentityApiClient
{
    Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken ct = default);
    Task<UserDetailDto> GetUserDetailAsync(string userId, CancellationToken ct = default);
    Task<LoginResponse> RefreshTokenAsync(string refreshToken, CancellationToken ct = default);
    /// <summary>
    /// Returns bool?, so callers must handle null apart from false.
    /// </summary>
    Task<bool?> HasPermissionAsync(string permissionCode, string? accessToken = null, CancellationToken ct = default);
}
