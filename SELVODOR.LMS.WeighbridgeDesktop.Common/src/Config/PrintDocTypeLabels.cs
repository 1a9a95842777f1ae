namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>Operator-facing names of the document types, and which of them are delivery notes.</summary>
public static class PrintDocTypeLabels
{
    /// <summary>
    /// Only these three values count as delivery notes. A new delivery-note variant has to be added
    /// here as well as given a label below.
    /// </summary>
    public static bool IsDeliveryNote(PrintDocType docType) =>
        docType is PrintDocType.DeliveryNote or PrintDocType.DeliveryNotePort or PrintDocType.DeliveryNoteBridalia;

    /// <summary>
    /// Values without a label fall back to the enum member's name, so an unlisted type still prints
    /// rather than throwing.
    /// </summary>
    public static string For(PrintDocType docType) => docType switch
    {
        PrintDocType.DeliveryNote => "Delivery Note (WH)",
        PrintDocType.DeliveryNotePort => "Delivery Note (Port)",
        PrintDocType.DeliveryNoteBridalia => "Delivery Note (Bridalia)",
        PrintDocType.WeighSlip => "Weigh Slip",
        PrintDocType.LoadSlip => "Load Slip",
        PrintDocType.LoyaltyQr => "Loyalty QR",
        PrintDocType.DetachPhase1In => "Detach Phase 1 WB In Slip",
        PrintDocType.DetachPhase1Out => "Detach Phase 1 WB Out Slip",
        PrintDocType.DetachPhase2In => "Detach Phase 2 WB In Slip",
        PrintDocType.DetachPhase2Out => "Detach Phase 2 WB Out Slip",
        PrintDocType.Seal => "Seal Ticket",
        PrintDocType.Charge => "Charge Receipt",
        _ => docType.ToString()
    };
}
