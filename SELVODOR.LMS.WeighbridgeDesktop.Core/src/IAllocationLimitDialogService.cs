namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// User's choice when the backend's per-allocation limit rejects a save:
/// Cancelled → go back to editing; Prorate → lower NET(s) to fit the ordered
/// quantity; ProrateAndTemporary → also force-approve the temporary plate
/// (plate-limit) or skip license verification (days-limit).
/// </summary>
public enum AllocationLimitChoice
{
    /// <summary>
    /// Returned when the operator backs out. The caller stays in editing and sends nothing further.
    /// </summary>
    Cancelled,
    Prorate,
    ProrateAndTemporary,
}

/// <summary>
/// One modal per rejected save. The caller decides what to resend from the returned choice.
/// </summary>
public interface IAllocationLimitDialogService
{
    /// <summary>
    /// Shows a themed modal explaining the allocation limit exceeded by the
    /// server with the exact message from the API, and returns the choice.
    /// </summary>
    Task<AllocationLimitChoice> ShowAsync(string serverMessage);
}
