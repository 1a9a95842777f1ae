using System.Collections.Generic;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// One label/value row shown on the supervisor approval dialog - e.g. the weight
/// ladder of a changed tare. Plain data, no UI references, so view-models build
/// these and the dialog just renders them.
/// </summary>
public sealed record SupervisorApprovalFact(string Caption, string Value, bool IsAlarming = false);

/// <summary>
/// These are plain init-only data, so a caller builds one request for each dialog it opens.
/// </summary>
public sealed class SupervisorApprovalRequest
{
    public string Title { get; init; } = "Supervisor approval";

    /// <summary>
    /// The headline line. Left empty, the dialog keeps its default headline.
    /// </summary>
    public string Headline { get; init; } = string.Empty;

    /// <summary>Explanatory text shown with the headline.</summary>
    public string Explanation { get; init; } = string.Empty;

    /// <summary>
    /// Section header printed above the plate/facts block - e.g. "SUPERVISOR APPROVAL -
    /// TARE CHANGE" or "MANUAL QUEUE INTERVENTION". Defaults to the shared label so
    /// existing flows render unchanged.
    /// </summary>
    public string? SectionLabel { get; init; } = "SUPERVISOR APPROVAL";

    /// <summary>
    /// Whether to print "Truck: &lt;plate&gt;" between the section label and the facts. Qualifying-load
    /// and manual-queue approvals carry the truck inside their facts rows, so they leave this false to
    /// avoid a duplicated plate. Defaults to true for the standard tare/bypass approvals.
    /// </summary>
    public bool ShowTruck { get; init; } = true;

    /// <summary>
    /// The plate being decided against.
    /// </summary>
    public string PlateNumber { get; init; } = string.Empty;

    /// <summary>
    /// Facts are shown in list order. An empty list shows no facts rows.
    /// </summary>
    public IReadOnlyList<SupervisorApprovalFact> Facts { get; init; } = System.Array.Empty<SupervisorApprovalFact>();

    /// <summary>
    /// When this is true, the dialog may collect a free-text note, which comes back in the result's
    /// Note.
    /// </summary>
    public bool AllowNote { get; init; } = true;
    public string ConfirmText { get; init; } = "Approve";
}

/// <summary>
/// A new instance defaults to not approved, so any path that never sets IsApproved counts as a
/// refusal.
/// </summary>
public sealed class SupervisorApprovalResult
{
    public bool IsApproved { get; init; }
    public string? Note { get; init; }

    /// <summary>Identifies who approved on the credential box; carried to the weighing record.</summary>
    public string? SupervisorUser { get; init; }
    public string? SupervisorUserId { get; init; }

    /// <summary>
    /// This is one shared instance, which is safe because every property is init-only.
    /// </summary>
    public static readonly SupervisorApprovalResult Cancelled = new();
}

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
