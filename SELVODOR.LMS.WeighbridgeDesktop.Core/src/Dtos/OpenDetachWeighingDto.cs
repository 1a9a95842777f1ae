namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// VALIDATION checkpoint data for the manual Detach Pickup kiosk. Mirror of the
/// server's `OpenDetachWeighingDto` — listed in the "Belum Pulang" DataGridView
/// so the CS can see captured-in trucks and pick one to populate the WEIGHT OUT
/// form. 2026-07-08 v1.8.166 — 2-stage flow: kind/phase/container/cargo fields;
/// 2026-07-09 — gross in/out dari log forward.
/// </summary>
public sealed class OpenDetachWeighingDto
{
    /// <summary>
    /// Kind and ContainerNo together decide which grid section and phase this row belongs to.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>2026-07-22 v1.8.167 — truk locomotive (L) info section; kosong untuk row phase lain.</summary>
    public string Kind { get; init; } = string.Empty;

    public string? TruckPlate { get; init; }

    /// <summary>Nomor Container (atau "(solo)" untuk Phase 1 actual scan). Empty untuk Phase 2.</summary>
    public string ContainerNo { get; init; } = string.Empty;

    /// <summary>
    /// Not nullable, since every open row has already been captured in.
    /// </summary>
    public DateTime CapturedInAt { get; init; }

    public int BridgeId { get; init; }

    public string? EntryPassCode { get; init; }
    public string? ItemProduct { get; init; }
    public string? CargoOwner { get; init; }
    public string? ItrNo { get; init; }
    public string? WarehouseCode { get; init; }
    public string? Destination { get; init; }
    public string? ProductCode { get; init; }
    public string? Transporter { get; init; }
    /// <summary>
    /// Null when no live reading is attached to the row.
    /// </summary>
    public decimal? CurrentWeightKg { get; init; }

    /// <summary>Gross Phase 1 dari log detach (info section header + fallback klasik).</summary>
    public decimal? Phase1GrossKg { get; init; }

    /// <summary>Tare kabin Phase 1 dari log detach (fallback BIG - CARGO klasik).</summary>
    public decimal? Phase1HeadTareKg { get; init; }
}
