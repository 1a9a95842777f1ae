namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

/// <summary>
/// Holds the signed-in operator's session. Token and identity values are null until SetSession
/// runs, and are nulled again by Clear.
/// </summary>
public interface ISessionStore
{
    string? AccessToken { get; }
    string? RefreshToken { get; }
    string? UserId { get; }
    string? OperatorName { get; }
    // The ACTIVE business unit used for weighing documents (GRN/Dispatch/PSO) is
    // the operator's DEFAULT assignment the backend resolves at login, independent of
    // branch_code/display_branch (skip admin org rows). Theft detection and
    // reports continue to use the backend-owned branch_code / display_branch from the document,
    // never this value. There is no branch selector in the Weighbridge shell.
    string? BusinessUnitCode { get; }
    string? RoleCode { get; }
    bool CanApprove { get; }
    string? WarehouseCode { get; }
    string? WarehouseName { get; }
    bool IsAuthenticated { get; }
    /// <summary>
    /// Moment the session lapses; null when no session is active.
    /// </summary>
    DateTimeOffset? Deadline { get; }

    /// <summary>
    /// Raised when the session expires, so listeners can send the operator back to sign-in.
    /// </summary>
    event EventHandler SessionExpired;

    /// <summary>
    /// Business unit is required here, while role code may be null.
    /// </summary>
    void SetSession(string accessToken, string refreshToken, string userId, string operatorName, string businessUnitCode, string? roleCode);
    void SetWarehouse(string warehouseCode, string? warehouseName);
    /// <summary>
    /// Approval right is set separately from SetSession, so it can change after login.
    /// </summary>
    void SetCanApprove(bool canApprove);
    /// <summary>
    /// Replaces both tokens at once after a refresh, leaving the operator and warehouse as they
    /// are.
    /// </summary>
    void UpdateTokens(string accessToken, string refreshToken);
    void ExpireSession();
    void Clear();
}

public static class WeighbridgePermissions
{
    /// <summary>
    /// Permission code that grants the approval right reported by CanApprove.
    /// </summary>
    public const string Approve = "WEIGHBRIDGE_APPROVE";
}
