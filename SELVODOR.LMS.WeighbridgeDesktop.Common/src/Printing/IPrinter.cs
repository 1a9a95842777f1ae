/*
 * Declares a printer that prints slip data as a chosen document type.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

public interface IPrinter
{
    Task PrintAsync(
        WeighmentSlipData data,
        PrintDocType docType,
        CancellationToken ct = default);
}
