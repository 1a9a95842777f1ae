using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using System.Linq;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// Decides <i>which</i> printer a completed weigh goes to, and delegates the actual job to the
/// matching per-printer <see cref="IPrinterRouter"/>.
///
/// Each printer has its own router over its own queue. The router bound to the slip's line is
/// asked first; if it has no rule for the slip, the first router that does takes it instead.
/// </summary>
public sealed class CompositePrinterRouter : IPrinterRouter
{
    // LineId null = a router not bound to any line.
    private readonly IReadOnlyList<(Guid? LineId, IPrinterRouter Router)> _routers;

    public CompositePrinterRouter(IReadOnlyList<(Guid? LineId, IPrinterRouter Router)> routers)
    {
        _routers = routers;
    }

    /// <summary>
    /// The line's own router when it has a rule for this slip, otherwise the first router that
    /// has one; null when none does.
    /// </summary>
    private IPrinterRouter? RouterFor(WeighmentSlipData data)
    {
        // A slip with no line skips the line lookup and goes to the first router with a rule.
        if (data.LineId is { } lineId)
        {
            // A line with no router gives the default tuple, whose Router is null.
            var byLine = _routers.FirstOrDefault(r => r.LineId == lineId).Router;
            // The line's own router is passed over when it has no rule for this slip, and the
            // search falls through to the rest.
            if (byLine is not null && byLine.HasRuleFor(data)) return byLine;
        }

        // List order sets priority; null when no router has a rule.
        return _routers.FirstOrDefault(r => r.Router.HasRuleFor(data)).Router;
    }

    public Task<int> RouteAsync(
        WeighmentSlipData data,
        PrintDocType? only = null,
        PrintDocType? except = null,
        Func<Task<bool>>? confirmDeliveryNote = null,
        CancellationToken ct = default)
    {
        // With no router for the slip nothing prints and 0 is returned.
        return RouterFor(data)?.RouteAsync(data, only, except, confirmDeliveryNote, ct)
            ?? Task.FromResult(0);
    }

    public bool Wants(WeighmentSlipData data, PrintDocType docType)
        => RouterFor(data)?.Wants(data, docType) ?? false;

    /// <summary>The arm that owns this slip decides.</summary>
    public bool WantsLoyaltyQr(WeighmentSlipData data)
        => RouterFor(data)?.WantsLoyaltyQr(data) ?? false;

    /// <summary>TRUE when ANY arm prints the loyalty QR.</summary>
    public bool PrintsLoyaltyQrAnywhere
        => _routers.Any(r => r.Router.PrintsLoyaltyQrAnywhere);

    /// <summary>
    /// TRUE if SOME printer has a rule for this slip.
    /// </summary>
    public bool HasRuleFor(WeighmentSlipData data)
        => _routers.Any(r => r.Router.HasRuleFor(data));
}
