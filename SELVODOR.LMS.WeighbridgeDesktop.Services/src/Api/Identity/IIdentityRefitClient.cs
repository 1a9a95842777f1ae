/*
 * Refit interface for identity calls. Login and refresh-token are POSTs that return a
 * LoginResponse envelope; user detail and permission checks are GETs with the id or code in the
 * path. The interface-level header sets Content-Type to application/json on these requests.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using Refit;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api.Identity;

[Headers("Content-Type: application/json")]
public interface IIdentityRefitClient
{
    [Post("/api/identity/auth/login")]
    Task<LmsResponse<LoginResponse>> LoginAsync([Body] LoginRequest request, CancellationToken ct = default);

    [Post("/api/identity/auth/refresh-token")]
    Task<LmsResponse<LoginResponse>> RefreshTokenAsync([Body] RefreshTokenRequest request, CancellationToken ct = default);

    [Get("/api/identity/user/get-by-id/{id}")]
    Task<LmsResponse<UserDetailDto>> GetUserDetailAsync(string id, CancellationToken ct = default);

    [Get("/api/identity/permission/has/{code}")]
    Task<LmsResponse<PermissionGrantResponse>> HasPermissionAsync(string code, CancellationToken ct = default);

    /// <summary>
    /// This calls the same endpoint as HasPermissionAsync, but the caller supplies the full
    /// Authorization header value for each call, so the check runs under whatever credential string
    /// is passed.
    /// </summary>
    [Get("/api/identity/permission/has/{code}")]
    Task<LmsResponse<PermissionGrantResponse>> HasPermissionAsAsync(
        string code,
        [Header("Authorization")] string authorization,
        CancellationToken ct = default);
}
