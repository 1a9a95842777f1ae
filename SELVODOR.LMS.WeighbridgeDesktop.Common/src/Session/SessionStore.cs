namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

/// <summary>
/// Holds the signed-in operator's session in memory; all strings are empty, never null, when signed
/// out.
/// </summary>
public sealed class SessionStore : ISessionStore
{
    public string AccessToken { get; private set; } = string.Empty;
    public string RefreshToken { get; private set; } = string.Empty;
    public string UserId { get; private set; } = string.Empty;
    public string OperatorName { get; private set; } = string.Empty;
    public string BusinessUnitCode { get; private set; } = string.Empty;
    public string RoleCode { get; private set; } = string.Empty;
    public string WarehouseCode { get; private set; } = string.Empty;
    public string WarehouseName { get; private set; } = string.Empty;

    /// <summary>
    /// Whether the logged-in role may approve queue drafts. Mirrors
    /// desktop/ApiContractConventions §F.6 — gates the approve/reject
    /// affordances but never auth: the server stays the source of truth
    /// (it 403s bad approvals), so a stale value falls back to that.
    /// </summary>
    public bool CanApprove { get; private set; }

    /// <summary>True once a real operator signed in (the operator name
    /// is set). The title bar shows the name only when this holds, so the
    /// placeholder "—" never masquerades as a logged-in operator.</summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(OperatorName);

    /// <summary>
    /// The earlier of the access / refresh token expiries — when the in-memory
    /// session is genuinely off — or <c>null</c> if neither token carries a
    /// readable expiry claim. See <see cref="JwtExpiry"/>.
    /// </summary>
    public DateTimeOffset? Deadline
        => JwtExpiry.Earliest(JwtExpiry.Of(AccessToken), JwtExpiry.Of(RefreshToken));

    /// <summary>
    /// Fires when the session can no longer be refreshed — both tokens
    /// lapsed. The shell reacts by switching back to the login screen.
    /// </summary>
    public event EventHandler? SessionExpired;

    /// <summary>
    /// Sets the operator's identity, roles, and business unit context from the login response.
    /// </summary>
    public void SetSession(
        string accessToken,
        string refreshToken,
        string userId,
        string operatorName,
        string businessUnitCode,
        string roleCode)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        UserId = userId;
        OperatorName = operatorName;
        BusinessUnitCode = businessUnitCode;
        RoleCode = roleCode;
        // The warehouse is not known yet at login, so the logging scope carries only the business
        // unit until SetWarehouse runs.
        Observability.OperatorContext.SetSession(businessUnitCode, null);
    }

    /// <summary>
    /// Set separately from SetSession and reset by Clear, so a new login starts as false until this
    /// is called.
    /// </summary>
    public void SetCanApprove(bool canApprove) => CanApprove = canApprove;

    public void SetWarehouse(string warehouseCode, string warehouseName)
    {
        WarehouseCode = warehouseCode;
        WarehouseName = warehouseName;
        // Re-sends the business unit too, since the scope is replaced as a pair rather than
        // merged.
        Observability.OperatorContext.SetSession(BusinessUnitCode, warehouseCode);
    }

    /// <summary>
    /// Only the token pair changes on refresh; identity, warehouse and approval state stay as they
    /// are.
    /// </summary>
    public void UpdateTokens(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    /// <summary>
    /// The session lapsed and cannot be renewed: wipe the tokens and tell
    /// the shell to return to login (Desktop API contract Item B).
    /// </summary>
    public void ExpireSession()
    {
        // Clearing happens before the event so handlers already see a signed-out store with
        // IsAuthenticated false.
        Clear();
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets every field, including CanApprove, so nothing of the previous operator survives into
    /// the next login.
    /// </summary>
    public void Clear()
    {
        AccessToken = string.Empty;
        RefreshToken = string.Empty;
        UserId = string.Empty;
        OperatorName = string.Empty;
        BusinessUnitCode = string.Empty;
        RoleCode = string.Empty;
        WarehouseCode = string.Empty;
        WarehouseName = string.Empty;
        CanApprove = false;
        // Back to the no-scope sentinel so a session ended mid-edit can't
        // leak its tenant codes onto the next login's crash logs.
        Observability.OperatorContext.SetSession(null, null);
    }
}
