namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Diagnostics;

/// <summary>
/// Outcome of evaluating host firewall state for a given local port.
/// <see cref="Unknown"/> means the status could not be determined.
/// </summary>
public enum FirewallVerdict
{
    /// <summary>
    /// Allowed, Blocked, NoRule and Off are known states; Unknown is kept for a failed check.
    /// </summary>
    Allowed,
    Blocked,
    NoRule,
    Off,
    Unknown,
}

/// <summary>What the firewall says about one inbound port, and a line the operator can read.</summary>
public sealed record FirewallCheck(FirewallVerdict Verdict, string Message);
