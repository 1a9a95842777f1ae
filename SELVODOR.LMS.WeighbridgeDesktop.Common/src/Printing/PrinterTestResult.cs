namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Outcome of <see cref="IPrintService.TestConnectionAsync"/>. Carries a
/// success flag and a one-line message the Settings screen can render
/// as is.
/// </summary>
public sealed record PrinterTestResult(bool Ok, string Message)
{
    /// <summary>
    /// Factory pair so callers never pass the success flag by hand.
    /// </summary>
    public static PrinterTestResult Success(string message) => new(true, message);
    public static PrinterTestResult Fail(string message) => new(false, message);
}
