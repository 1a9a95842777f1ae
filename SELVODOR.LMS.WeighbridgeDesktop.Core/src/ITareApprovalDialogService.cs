using System.Threading.Tasks;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Modal gate when a new tare differs from the vehicle's last recorded tare beyond
/// tolerance. The contract returns the outcome of the supervisor approval.
/// No UI references here so tests can substitute a fake.
/// </summary>
public interface ITareApprovalDialogService
{
    /// <summary>
    /// The line name is optional so that line-scoped wrappers can supply it for the caller.
    /// </summary>
    Task<TareApprovalResult> ShowAsync(TareToleranceCheck check, string plateNumber, string? lineName = null);
}

/// <summary>
/// Only an Approved outcome counts as approval. Any other outcome must block the tare from being
/// booked.
/// </summary>
public sealed class TareApprovalResult
{
    public TareApprovalOutcome Outcome { get; init; }

    /// <summary>Identifies who approved on the credential box; carried to the weighing record.</summary>
    public string? SupervisorUser { get; init; }
    public string? SupervisorUserId { get; init; }
    public string? Note { get; init; }

    public bool IsApproved => Outcome == TareApprovalOutcome.Approved;

    /// <summary>
    /// This is a shared immutable instance for the cancel path.
    /// </summary>
    public static readonly TareApprovalResult Cancelled = new() { Outcome = TareApprovalOutcome.Cancelled };
}

/// <summary>Whether the operator approved past the tare tolerance (mezür tartı farkı).</summary>
public enum TareApprovalOutcome
{
    /// <summary>
    /// Declined, so nothing is saved and the new tare is not stored.
    /// </summary>
    Cancelled,
    /// <summary>
    /// The only path that saves a tare outside tolerance. It goes through the same weigh request.
    /// </summary>
    Approved
}
