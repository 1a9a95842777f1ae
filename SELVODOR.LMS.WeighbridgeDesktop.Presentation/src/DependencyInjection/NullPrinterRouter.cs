/*
 * Stands in for printer routing by doing nothing: RouteAsync completes at once with zero, and
 * every query answers false, so callers see no document type, rule or loyalty QR as wanted.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;

/// <summary>
/// Placeholder printer router; nothing is printed.
/// </summary>
internal sealed class NullPrinterRouter : IPrinterRouter
{
    /// <summary>
    /// The type filters, token and confirmDeliveryNote are ignored, so the callback is never
    /// invoked.
    /// </summary>
    public Task<int> RouteAsync(WeighmentSlipData data, PrintDocType? only = null, PrintDocType? except = null,

        Func<Task<bool>>? confirmDeliveryNote = null, CancellationToken ct = default) => Task.FromResult(0);

    public bool Wants(WeighmentSlipData data, PrintDocType docType) => false;

    public bool WantsLoyaltyQr(WeighmentSlipData data) => false;

    public bool HasRuleFor(WeighmentSlipData data) => false;

    public bool PrintsLoyaltyQrAnywhere => false;
}
