namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Desktop access config for the Weighbridge REST API, which the WPF shell calls directly
/// with its logged-in operator AAD token (LMS-PRD-Weighbridge-HybridShell-20260707) — it no
/// longer goes through the ops-service bridge. POCO; lives in the net10.0 core so the
/// non-Windows xUnit project can compile it without a WinForms/WPF reference.
/// </summary>
public sealed class ApiSettings
{
    /// <summary>REST base URL, e.g. <c>http://localhost:7048</c>; paths are server-relative. Empty until configured.</summary>
    public string BaseUrl { get; set; } = string.Empty;
}
