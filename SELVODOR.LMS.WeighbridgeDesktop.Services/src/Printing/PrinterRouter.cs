using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// Prints a single weighment slip document to the printers that the
/// routing rules say should produce outputs for the given TransactionFlow
/// and stage (e.g. Sale/preview).
///
/// Each rule lists one or more PrintOutputs (a PrinterId + count + DocType).
/// The router looks up the printer in the bridge config, hands that
/// <see cref="PrinterConfig"/> to the printer factory, and prints through the
/// <see cref="IPrinter"/> it returns.
/// </summary>
public sealed class PrinterRouter : IPrinterRouter
{
    private readonly BridgeConfig _bridgeConfig;
    private readonly Func<PrinterConfig, IPrinter> _printerFactory;
    private readonly ILogger<PrinterRouter> _logger;
    private readonly string _companyName;

    public PrinterRouter(
        BridgeConfig bridgeConfig,
        Func<PrinterConfig, IPrinter> printerFactory,
        ILogger<PrinterRouter> logger,
        string companyName = "")
    {
        _bridgeConfig    = bridgeConfig;
        _printerFactory  = printerFactory;
        _logger          = logger;
        _companyName     = companyName;
    }

    /// <summary>
    /// Whether the <b>loyalty QR</b> should actually reach the printer for
    /// this weighment: the channel lists a QR output AND the party is
    /// registered in Product Loyalty (surfaced as
    /// <see cref="WeighmentSlipData.LoyaltyQrEligible"/>). This is the single
    /// gate every QR printing path (preview slip and dispatch) checks, so they
    /// can't drift apart.
    /// </summary>
    public bool WantsLoyaltyQr(WeighmentSlipData data)
    {
        PrintRoutingRule? rule = RuleFor(data);
        var hasQrOutput = rule is not null && rule.Outputs.Any(o => o.DocType == PrintDocType.LoyaltyQr);
        // Both conditions must hold. If the party is not eligible or the rule has no QR output,
        // the reason is logged and false is returned.
        if (data.LoyaltyQrEligible && hasQrOutput) return true;

        _logger.LogInformation(
            "Loyalty QR skipped for {WeighingNumber}: master says eligible={Eligible}, routing for {Flow}/{Stage} lists a loyalty output={Routed}.",
            data.WeighingNumber, data.LoyaltyQrEligible, data.RoutingFlow, data.Stage, hasQrOutput);
        return false;
    }

    /// <summary>
    /// Whether routing defines any rule for this weighment's channel+stage.
    /// Independent of the master — the Preview screen uses it to decide whether
    /// to print outputs that don't depend on registration (the delivery note).
    /// </summary>
    public bool HasRuleFor(WeighmentSlipData data) => RuleFor(data) is not null;

    /// <summary>
    /// True if any channel+stage rule lists a loyalty QR output. Lets the
    /// dispatch screen skip the qr-info round-trip when loyalty QR can never
    /// print, while still defaulting to "maybe" when it can.
    /// </summary>
    public bool PrintsLoyaltyQrAnywhere =>
        _bridgeConfig.PrintRouting.Rules.Any(
            r => r.Outputs.Any(o => o.DocType == PrintDocType.LoyaltyQr));

    /// <summary>
    /// Only the first rule matching the channel and stage counts. Any later duplicate rule for the
    /// same pair is ignored by every method here.
    /// </summary>
    private PrintRoutingRule? RuleFor(WeighmentSlipData data) =>
        _bridgeConfig.PrintRouting.Rules.FirstOrDefault(
            r => r.TransactionFlow == data.RoutingFlow && r.Stage == data.Stage);

    /// <summary>
    /// Whether routing lists this document type for the current weighment's
    /// channel and stage — the single source of truth, so callers (Preview
    /// screen) gate optional outputs on the rule instead of mirroring it.
    /// </summary>
    public bool Wants(WeighmentSlipData data, PrintDocType docType) =>
        RuleFor(data) is { } rule && rule.Outputs.Any(o => o.DocType == docType);

    public async Task<int> RouteAsync(
        WeighmentSlipData data,
        PrintDocType? only = null,
        PrintDocType? except = null,
        Func<Task<bool>>? confirmDeliveryNote = null,
        CancellationToken ct = default)
    {
        var printed = 0;

        // The configured company name overrides whatever the data was
        // constructed with.
        if (!string.IsNullOrWhiteSpace(_companyName)) data.CompanyName = _companyName;
        // The rule lookup runs after the company name is set. It does not depend on the name, but
        // the data passed to the printers does.
        var rule = RuleFor(data);

        if (rule is null)
        {
            _logger.LogWarning(
                "PrinterRouter: no routing rule for {TransactionFlow} × {Stage} — nothing printed",
                data.RoutingFlow, data.Stage);
            // With no rule, confirmDeliveryNote is never called.
            return 0;
        }

        _logger.LogInformation(
            "PrinterRouter: {OutputCount} output(s) for {TransactionFlow} × {Stage}",
            rule.Outputs.Count, data.RoutingFlow, data.Stage);

        // `only` prints a subset — the preview screen uses it to re-print the
        // delivery note alone, without duplicating the invoice.
        var outputs = only is null
            ? rule.Outputs
            : rule.Outputs.Where(o => o.DocType == only).ToList();

        // `except` drops outputs the operator has already declined in this
        // preview session — so closing the app (FinalizeAndExitAsync) doesn't
        // reprint an invoice they confirmed already printed or chose to skip.
        if (except is { } declined && outputs.Any(o => o.DocType == declined))
        {
            _logger.LogInformation(
                "PrinterRouter: {DocType} skipped for {WeighingNumber} — the operator declined it",
                declined, data.WeighingNumber);
            // Only one document type can be declined per call, so the filter removes every output
            // of that type.
            outputs = outputs.Where(o => o.DocType != declined).ToList();
        }

        // The loyalty QR only prints for a party registered in Product Loyalty
        // (see WantsLoyaltyQr). Anywhere else this is a no-op, so a channel's
        // standard invoice stamps without a pointless QR on every one.
        if (!data.LoyaltyQrEligible && outputs.Any(o => o.DocType == PrintDocType.LoyaltyQr))
        {
            _logger.LogInformation(
                "PrinterRouter: loyalty QR skipped for {WeighingNumber} — not registered in Product Loyalty",
                data.WeighingNumber);
            // This repeats the eligibility half of WantsLoyaltyQr, so a caller that skips that
            // check still never prints a QR for an unregistered party.
            outputs = outputs.Where(o => o.DocType != PrintDocType.LoyaltyQr).ToList();
        }

        // The printed invoice doubles as the delivery note, so even when the
        // channel routes one it's worth confirming with the operator before
        // printing it. Asked once per dispatch — the answer covers every
        // delivery note in it.
        bool? deliveryNoteAnswer = null;

        foreach (var output in outputs)
        {
            // The ??= calls the confirmation only on the first delivery-note output and reuses its
            // answer for the rest, so the operator is asked at most once per call. It is never
            // asked when no delivery note is routed or confirmDeliveryNote is null.
            if (confirmDeliveryNote is not null
                && PrintDocTypeLabels.IsDeliveryNote(output.DocType)
                && (deliveryNoteAnswer ??= await confirmDeliveryNote()) == false)
            {
                _logger.LogInformation(
                    "PrinterRouter: {DocType} skipped for {WeighingNumber} — the operator declined it",
                    output.DocType, data.WeighingNumber);
                continue;
            }

            // Outputs whose printer id is not in the bridge config are skipped with a warning and
            // add nothing to the count.
            var printerConfig = _bridgeConfig.Printers.FirstOrDefault(p => p.PrinterId == output.PrinterId);
            if (printerConfig is null)
            {
                _logger.LogWarning(
                    "PrinterRouter: printer '{PrinterId}' not found in bridge config — skipping",
                    output.PrinterId);
                continue;
            }

            // A new printer comes from the factory for each output, even when two outputs name the
            // same PrinterId.
            var printer = _printerFactory(printerConfig);

            // Copies of zero or less still print once, e.g. Copies = 0 gives one copy and Copies =
            // 3 gives three. The log line shows the configured Copies value, so it can read "copy
            // 1/0".
            for (var copy = 1; copy <= Math.Max(1, output.Copies); copy++)
            {
                _logger.LogDebug(
                    "PrinterRouter: printing {DocType} copy {Copy}/{Copies} on '{PrinterId}'",
                    output.DocType, copy, output.Copies, output.PrinterId);
                // A failed copy is logged and the loop moves on, so one faulty printer or copy
                // does not stop the remaining outputs. Cancellation thrown by PrintAsync is caught
                // here too, and routing carries on.
                try
                {
                    await printer.PrintAsync(data, output.DocType, ct);
                    // Counts successful copies, not outputs. Two outputs of 2 copies each, with
                    // one copy failing, return 3.
                    printed++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "PrinterRouter: error printing {DocType} on '{PrinterId}' (copy {Copy})",
                        output.DocType, output.PrinterId, copy);
                }
            }
        }

        // Returns 0 both when nothing was routed and when every print failed or was skipped.
        // Callers can't tell these cases apart from the count.
        return printed;
    }
}
