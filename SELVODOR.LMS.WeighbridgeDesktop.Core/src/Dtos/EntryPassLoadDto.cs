using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Composite read of the server's pre-existing <c>Entry</c> row + lineItems
/// (rebranded as "Entry Pass" in the lean app).
/// </summary>
public sealed class EntryPassLoadDto
{
    /// <summary>
    /// Most string fields default to empty, not null, so the screen can bind them without null
    /// checks. An empty value means nothing is known.
    /// </summary>
    public Guid WeighingId { get; init; }
    public OperationMode OperationMode { get; init; }
    public string WeighingNumber { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    /// <summary>Headline weighbridge reference rendered in large text on the operator screen.</summary>
    public string EntryPassCode { get; init; } = string.Empty;
    /// <summary>Truck/container identifier (the value the operator types in the middle textbox).</summary>
    public string TruckContainerNo { get; init; } = string.Empty;
    public string SjExternal { get; init; } = string.Empty;
    public string DocNo { get; init; } = string.Empty;
    public string DeliveryNo { get; init; } = string.Empty;
    public string CargoOwner { get; init; } = string.Empty;
    public string ItemProduct { get; init; } = string.Empty;
    public string Transporter { get; init; } = string.Empty;
    public string DriverName { get; init; } = string.Empty;
    public string ShipTo { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string SalesOrderNo { get; init; } = string.Empty;
    public string QrEncryptedWeighingNo { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the nullable quantities below, these flags are always present and default to false.
    /// </summary>
    public bool IsReferenceClosed { get; init; }

    /// <summary>
    /// Cached first-weighing weight from an earlier session pass, when the desktop has
    /// previously recorded a first weighing for this Entry Pass.
    /// </summary>
    public decimal? ExistingWeight { get; init; }

    /// <summary>Target netto pengiriman dari DO/PLB (basis quantity pelunasan).</summary>
    public decimal? TargetWeightKg { get; init; }

    public string Warehouse { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string WarehouseCode { get; init; } = string.Empty;
    public string StorageCode { get; init; } = string.Empty;
    public string LocationCode { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string Vessel { get; init; } = string.Empty;
    public string Project { get; init; } = string.Empty;
    public string Palka { get; init; } = string.Empty;

    public List<EntryPassRefDocItemDto> RefDocItems { get; init; } = new();
    public bool IsProrate { get; init; }
    public bool IsTemporary { get; init; }

    // Izin Keluar (Phase 2 / TARE) truck-level flags surfaced to the operator
    public bool IsAllowOut { get; init; }
    public bool IsNeedAdjustment { get; init; }
    public decimal? HeldWeight { get; init; }

    public Guid? ShipToCustomerId { get; init; }

    /// <summary>
    /// Resolved at load time: true when the matching customer / cargo owner has
    /// <c>IsLoyalty = true</c>. When false, the desktop MUST skip the loyalty/QR
    /// pipeline (no <c>EcoinPackGuid</c>, no QR display) and submit weight directly.
    /// </summary>
    public bool LoyaltyQrEligible { get; init; }

    /// <summary>Weighing berlangsung Berat Awal (WEIGHING_TARE) vs Berat Akhir (WEIGHING_GROSS).</summary>
    public bool FirstWeighingIsTare { get; init; }

    /// <summary>Entry shift waktu berhenti di timbangan (mirror classic Entry.InBTime).</summary>
    public DateTime? WeighInAt { get; init; }

    /// <summary>2026-06-21 v1.8.161 — Tipe Truk (true=LOOSE, false=CONTAINER).</summary>
    public bool IsTruckLoose { get; init; }

    /// <summary>2026-06-21 v1.8.161 — Waktu Weight Truck (CODE_OK). Null = BIN TRUCK masih jalan.</summary>
    public DateTime? TruckSecondInAt { get; init; }

    /// <summary>NCD — true ketika truk masuk NCD sementara (Detach container filter terpisah).</summary>
    public bool IsNcd { get; init; }

    /// <summary>Gate pass berhenti di bawah hook tanpa timbang (1st In only).</summary>
    public string? GatePassOnlyAt { get; init; }

    /// <summary>
    /// Overfetch / alokasi warning derived from entry-pass line items' <c>ObjectType</c>:
    /// non-null when the nett source (ECBI for NOSJ, Actual for DO&amp;PLB, Detail for
    /// CODE_OK, Loyalty BI for export) exceeds the basis quantity (DO
    /// <c>Qty - TotalQtyTaken</c>, DetailEx, CODE_OK <c>Detail.EstimationWeight</c>).
    /// Desktop renders a modal requiring PIC override click before weighing; server
    /// mirrors the same check on WeighIn / WeighOut to prevent bypass.
    /// </summary>
    public string? AllocationWarning { get; init; }
}
