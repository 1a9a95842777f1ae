namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// QR-scan result for DETACH Phase 2 TARE — server already resolved the container's
/// pending gross log (written during Phase 1) so the desktop can auto-fill without a
/// manual pairing step. Mirror of the server's `DetachPairLookupDto`.
/// </summary>
public sealed class DetachPairLookupDto
{
    /// <summary>Mirror classic NOSJ — headline Kode Hari · nomor pase (17). Setiap container punya NOSJ sendiri (barcode HM).</summary>
    public string EntryPassCode { get; init; } = string.Empty;
    public string ContainerNo { get; init; } = string.Empty;
    /// <summary>
    /// Points to the Phase 1 weighing whose gross reading is paired with this container.
    /// </summary>
    public Guid Phase1WeighingId { get; init; }
    /// <summary>
    /// Gross, head tare and cargo all come as separate fields, so the client does not need to
    /// derive cargo from the other two.
    /// </summary>
    public decimal Phase1GrossKg { get; init; }

    /// <summary>2026-09-19 v1.8.186 — tare kabin kontainer induk (empty(head) − container empty). Menjaga truk rig tidak overweight (§4a/classic). 0 = data terima.</summary>
    public decimal Phase1HeadTareKg { get; init; }
    public decimal ContainerCargoKg { get; init; }
    public string? ItemProduct { get; init; }
    public string? CargoOwner { get; init; }
    /// <summary>
    /// Null while Phase 1 has not finished.
    /// </summary>
    public DateTime? Phase1CompletedAt { get; init; }

    /// <summary>Classic Mirror — ITR No. (mis. ITRIM2605u…) untuk label FINISH GOOD CONTAINER CARGO (.prn).</summary>
    public string? ItrNo { get; init; }

    /// <summary>Classic Mirror — waktu WEIGHT GROSS Phase 1 (detach.BTime).</summary>
    public DateTime? Phase1GrossAt { get; init; }
}
