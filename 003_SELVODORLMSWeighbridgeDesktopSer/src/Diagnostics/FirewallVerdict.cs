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
