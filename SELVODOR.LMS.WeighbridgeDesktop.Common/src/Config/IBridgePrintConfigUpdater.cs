/*
 * Declares one call that applies a printer list and print routing to a bridge.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public interface IBridgePrintConfigUpdater
{
    void ApplyPrintConfig(int bridgeId, List<PrinterConfig> printers, PrintRoutingConfig printRouting);
}
