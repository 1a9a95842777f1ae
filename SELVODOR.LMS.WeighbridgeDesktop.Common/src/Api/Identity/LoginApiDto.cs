/*
 * Shapes the login exchange: the request carries credentials and a device name, and the response
 * nests user data and its role beside the token pair.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;

public sealed class LoginRequest
{
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "WB" when the caller sets no device name.
    /// </summary>
    public string DeviceName { get; init; } = "WB";
}

public sealed class LoginResponse
{
    public LoginUserData UserData { get; init; } = new();
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    /// <summary>
    /// Expiry is kept as raw text; nothing here parses it.
    /// </summary>
    public string Expired { get; init; } = string.Empty;
}

public sealed class LoginUserData
{
    public string Id { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public LoginRoleData Roles { get; init; } = new();
}

public sealed class LoginRoleData
{
    public string RoleCode { get; init; } = string.Empty;
}
