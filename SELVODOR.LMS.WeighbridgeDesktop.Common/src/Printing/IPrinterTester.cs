using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Lets the admin setup flow ("Set up printer") check that a configured
/// LabelPrinter actually responds (TestConnectionAsync) and verify it
/// visually with a real label (PrintSampleAsync) before saving the choice.
/// Connectivity test only, never applied per-weighing. PrimaryWeight's
/// sample uses the scale's LAST KNOWN reading (no re-poll, per the locked
/// PrimaryWeight rule). Errors surface in the result, never thrown.
/// </summary>
public interface IPrinterTester
{
    /// <summary>
    /// Checks only that the printer responds; it prints nothing and is never run per weighing.
    /// Failures come back in the result, not as exceptions.
    /// </summary>
    Task<PrinterTestResult> TestConnectionAsync(PrinterConfig config, CancellationToken ct = default);

    /// <summary>Legacy/back-compat overload: prints the generic LabelPrinter SAMPLE_SLIP
    /// (unknown-printer fallback only; no longer invoked by the setup UI).</summary>
    Task<PrinterTestResult> PrintSampleAsync(PrinterConfig config, CancellationToken ct = default);

    /// <summary>Prints a simulated sample of the specific role it will be used for (role
    /// being assigned, not yet saved), wired through the SAME label document + template
    /// assets + pre-print data enrichment as a live ticket, with visibly tagged sample data
    /// (never real): SAMPLE_GROSS_WEIGHBRIDGE after the primary Order-1st-weighment or
    /// DirectWeighing Secondary-step primary weighment STABILIZED;
    /// SAMPLE_WEIGHTMENT_TICKET after its Secondary-step completion stabilized; and for a
    /// plain Weighment-doc tag, BOTH (two test labels, one per lifecycle). The Transaction
    /// Type only gates WHETHER LabelPrinter prints in real flow, it never decides a sample,
    /// so this takes none. Never triggered by connectivity success/failure or navigation.</summary>
    Task<PrinterTestResult> PrintSampleAsync(PrinterConfig config, PrintDocType docType, PrintTransactionFlow flow, PrintStage stage, CancellationToken ct = default);
}
