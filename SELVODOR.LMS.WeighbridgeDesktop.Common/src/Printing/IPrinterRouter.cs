using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Sends one weighment slip to the printers that the print-routing rules name for its flow and stage.
/// </summary>
public interface IPrinterRouter
{
    /// <summary>Returns how many copies were printed.</summary>
    Task<int> RouteAsync(
        WeighmentSlipData data,
        PrintDocType? only = null,
        PrintDocType? except = null,
        Func<Task<bool>>? confirmDeliveryNote = null,
        CancellationToken ct = default);

    bool Wants(WeighmentSlipData data, PrintDocType docType);
    bool WantsLoyaltyQr(WeighmentSlipData data);
    bool HasRuleFor(WeighmentSlipData data);
    bool PrintsLoyaltyQrAnywhere { get; }
}
