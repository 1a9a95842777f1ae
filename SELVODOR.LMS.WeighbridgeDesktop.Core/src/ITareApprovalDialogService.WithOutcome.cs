using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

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

/// <summary>
/// Shown only when TareToleranceCheck finds the difference beyond the allowed percentage.
/// </summary>
public interface ITareApprovalDialogService
{
    /// <summary>
    /// Shows the operator a modal explaining the previous saved tare for this
    /// truck differs by more than the allowed percentage, and asking whether
    /// to proceed anyway. There is no silent average — the new tare is only
    /// saved (still through the same weigh-in/second-weigh request) when the
    /// operator explicitly approves here. <paramref name="lineName"/> routes
    /// the prompt to the originating weighbridge window.
    /// </summary>
    Task<TareApprovalResult> ShowAsync(TareToleranceCheck check, string plateNumber, string? lineName = null);
}
