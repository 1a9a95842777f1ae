namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Configuration for the vehicle-alignment / weight-stability sensor gate
/// (LMS-PRD-Weighbridge-Configuration §2.5). Paths are route-relative to the server base URL,
/// which is not yet the real SELVODOR API controller root — the operator-confirmation dialog in
/// <c>AlignmentSensorGate</c> is the safety net meanwhile.
/// </summary>
public sealed class AlignmentSensorConfig
{
    /// <summary>
    /// The default Mode is the enum's zero member, since no initializer is set here.
    /// </summary>
    public AlignmentSensorMode Mode { get; set; }

    /// <summary>What the gate does when the alignment sensor reports <c>NG</c>.</summary>
    public AlignmentFailSafe FailSafe { get; set; }

    /// <summary>
    /// The gate's TUP (timbangan utama / transit) device key, later PC1's (T1) once the
    /// second scale is wired — the WBMS/WBCOMS contract expects a configurable id, never
    /// a hardcoded one.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    /// <summary>
    /// Base URL for vehicle-alignment signaling. WBMS manages the signal lifecycle
    /// (<see cref="WbmsStartPath"/> LYES / <see cref="WbmsStopPath"/> LNO). A weighbridge localhost URL is used only
    /// as a legacy WBMS fallback when this value is empty.
    /// </summary>
    public string WbmsBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Relative to WbmsBaseUrl; a leading slash is expected here.
    /// </summary>
    public string WbmsStartPath { get; set; } = "/api/sensorStart";

    /// <summary>
    /// Paired with WbmsStartPath, and sent when the alignment signal lifecycle ends.
    /// </summary>
    public string WbmsStopPath { get; set; } = "/api/sensorStop";

    /// <summary>
    /// Weighbridge localhost controller (legacy signal fallback, <c>POST /api/weighbridge/com/wbstop</c> for WBSTOP).
    /// </summary>
    public string LmsStopPath { get; set; } = "/api/weighbridge/com/wbstop";

    /// <summary>WBCOMS REST API access.</summary>
    public AlignmentRestApiConfig RestApi { get; set; } = new();
}

/// <summary>
/// Device-local access details for WBCOMS's must-work REST API. WBCOMS owns direct polling of the alignment
/// controller; the desktop/WBHost never derives or sends controller endpoints, credentials, COM ports, relay
/// registers, or safety-stop outputs. The timeout is client-side and intentionally short.
/// </summary>
public sealed class AlignmentRestApiConfig
{
    /// <summary>True when the workstation configuration supplies the REST base URL.</summary>
    public bool Enabled { get; set; }

    /// <summary>No shared fixed address/port. A deployment supplies the authenticated base URL.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Appended to RestApi.BaseUrl; it is used only when Enabled is true.
    /// </summary>
    public string CheckPath { get; set; } = "/api/v1/com/stabilitystatus";

    /// <summary>
    /// Milliseconds. Kept short so an unreachable controller fails fast instead of stalling the
    /// gate flow.
    /// </summary>
    public int TimeoutMs { get; set; } = 2000;

    /// <summary>
    /// HTTP Basic username. Supplied only by workstation-local configuration (environment/device secret), never a shared
    /// profile or source default. Required, together with <see cref="Password"/>, when <see cref="BaseUrl"/> is set (a configured
    /// base URL is presumed authenticated). Empty on both is valid only for no-auth local controller
    /// diagnostics set explicitly by an operator, not this production-default state.
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// HTTP Basic password. Sent only in the <c>Authorization</c> header, and never logged,
    /// traced, or surfaced in a failure message — the exact client/server IP is redacted from
    /// user-facing text for the same reason (it is part of the local network topology).
    /// </summary>
    public string Password { get; set; } = string.Empty;
}
