namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// One-action bypass for a *hardware subsystem* failure (person detection,
/// measurement task, barrier) — a different class from the weighing-data
/// supervisor gates (tare/plate mismatch), which are driven by the backend's
/// 403413xx codes and use their own dialog/verify pair.
///
/// Reason values come from <see cref="Business.Enums.SupervisorApprovalReason"/>
/// so nothing downstream needs a second source of truth for "why this happened".
/// </summary>
public sealed record SupervisorApprovalRequest(
    Business.Enums.SupervisorApprovalReason Reason,
    string Detail);

/// <summary>
/// Used for hardware subsystem failures only. Tare and plate gates use their own dialogs.
/// </summary>
public interface ISupervisorApprovalDialogService
{
    /// <summary>
    /// Null when the operator cancels (never attempted auth), otherwise the
    /// supervisor's own username + the reason's canonical string — the caller
    /// writes that into the DB's own per-event override column pair.
    /// </summary>
    Task<SupervisorApprovalResult?> ShowAsync(SupervisorApprovalRequest request, string? lineName = null);
}

/// <summary>
/// The reason string is stored next to the supervisor name in the override column pair.
/// </summary>
public sealed record SupervisorApprovalResult(string SupervisorUsername, string Reason);
