/*
 * Holds the reply to a permission check and the body sent to refresh a token.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;

public sealed class PermissionGrantResponse
{
    public string PermissionCode { get; init; } = string.Empty;
    public bool IsGranted { get; init; }
}

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; init; } = string.Empty;
}
