namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>Operator's choice in the plate-mismatch bypass dialog.</summary>
public enum PlateBypassOutcome
{
    /// <summary>
    /// Operator dismissed the dialog. The caller drops the pending request.
    /// </summary>
    Cancelled,
    /// <summary>
    /// The caller resends the same request with the plate the operator typed.
    /// </summary>
    ManualPlate,
    /// <summary>
    /// Offered alone when requireSupervisor is true. It approves without changing the plate.
    /// </summary>
    SupervisorOverride
}

/// <summary>
/// Used only after a plate mismatch. The result says whether and how to resend the weigh request.
/// </summary>
public interface IPlateBypassDialogService
{
    /// <summary>
    /// Shows the operator a modal explaining the recognized plate did not match
    /// the expected one and offering: type the correct plate manually, or (if
    /// the user is a supervisor) override and just approve. ManualPlate
    /// re-submits the same weigh-in/second-weigh request with the corrected
    /// plate.
    /// </summary>
    /// <param name="requireSupervisor">
    /// True when the manual-plate option must be hidden and ONLY a supervisor
    /// override is offered, with a stronger prompt.
    /// </param>
    Task<PlateBypassResult> ShowAsync(string expectedPlate, string recognizedPlate, bool requireSupervisor = false, string? lineName = null);
}
