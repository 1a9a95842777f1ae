namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Slimmer payload returned by <c>GET /entry-pass/{code}/details</c> — header fields +
/// line items + loyalty eligibility flag, no weighing-lifecycle bits.
/// </summary>
public sealed class EntryPassLoadDetailsDto
{
    public string EntryPassCode { get; init; } = string.Empty;

    public string? Vessel { get; init; }
    public string? Project { get; init; }
    public string? SjExternal { get; init; }
    public string? DocNo { get; init; }
    public string? DeliveryNo { get; init; }
    public string? SalesOrderNo { get; init; }
    public string? ShipTo { get; init; }

    /// <summary>
    /// Nama tujuan manufaktur (Consignee) — kolom <c>DestinationName</c> pada
    /// tabel <c>Customer</c>, hanya berlaku untuk DO. Bukan kepanjangan dari
    /// <see cref="SjExternal"/>/SPB.
    /// </summary>
    public string? ConsigneeDestination { get; init; }
    /// <summary>
    /// True when the reference document is already closed.
    /// </summary>
    public bool IsReferenceClosed { get; init; }

    /// <summary>
    /// True when at least one of the entry pass's line items has its customer /
    /// cargo-owner <c>IsLoyalty</c> flag set. When false the desktop must SKIP
    /// the DongTai/Esysafe QR pipeline entirely (no QR generate, no loyalty dialog).
    /// </summary>
    public bool LoyaltyQrEligible { get; init; }

    /// <summary>
    /// Never null by default, so an entry pass with no lines arrives as an empty list.
    /// </summary>
    public List<EntryPassRefDocItemDto> RefDocItems { get; init; } = new();

    /// <summary>
    /// Overfetch / alokasi warning derived from the line items' <c>ObjectType</c>:
    /// non-null when the entry-pass nett source exceeds the basis quantity and needs
    /// a PIC override click-to-pay. Mirror of <see cref="EntryPassLoadDto.AllocationWarning"/>,
    /// so the desktop banner shows both on the Phase 1 dialog (DetailsAsync) and on
    /// WEIGH IN / WEIGH OUT (LoadAsync).
    /// </summary>
    public string? AllocationWarning { get; init; }
}
