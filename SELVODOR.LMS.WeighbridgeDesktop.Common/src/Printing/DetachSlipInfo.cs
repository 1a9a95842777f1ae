namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Phase-by-phase weight summary used by the detach docs
/// (<c>DetachPhase1In</c>/<c>DetachPhase1Out</c>/<c>DetachPhase2In</c>/
/// <c>DetachPhase2Out</c>). The layout always lists slots in the order
/// they were captured, so a partially-completed two-phase Out doc only
/// shows what's been weighed so far.
///
/// <para>Wall-clock contract: every <c>At</c> timestamp is UTC;
/// <see cref="DetachWeightBlock.AtDisplay"/> converts to the box's local
/// offset for the human reader.</para>
/// </summary>
public sealed class DetachSlipInfo
{
    /// <summary>Truck plate — used on all four detach docs.</summary>
    public string ItrNo { get; init; } = string.Empty;

    /// <summary>
    /// Kepala plate that performed the haul (distinct from
    /// <see cref="ItrNo"/>). Empty when the head plate is not known.
    /// </summary>
    public string HeadPlate { get; init; } = string.Empty;

    /// <summary>Container code — same parent <c>ContainerDetach</c> row across all four docs.</summary>
    public string ContainerNo { get; init; } = string.Empty;

    /// <summary>Gross at Phase 1 (head with container + cargo). KG.</summary>
    public decimal? Phase1GrossKg { get; init; }

    /// <summary>UTC timestamp of the Phase 1 gross capture; null when Phase 1 not yet recorded.</summary>
    public DateTime? Phase1GrossAt { get; init; }

    /// <summary>Snapshot of <c>ContainerDetach.HeadTareKg</c> at Phase 1 close.</summary>
    public decimal? Phase1HeadTareKg { get; init; }

    /// <summary>UTC timestamp of the Phase-1 write to <c>ContainerDetach.HeadTareKg</c>.</summary>
    public DateTime? Phase1HeadTareAt { get; init; }

    /// <summary>
    /// Computed: Phase1GrossKg − Phase1HeadTareKg. Null until both sides
    /// of the subtraction are populated.
    /// </summary>
    public decimal? ContainerCargoKg =>
        Phase1GrossKg is null || Phase1HeadTareKg is null
            ? null
            : Phase1GrossKg.Value - Phase1HeadTareKg.Value;

    /// <summary>Head tare after detach (Phase 2). KG. Null until Phase 2 is recorded.</summary>
    public decimal? Phase2HeadTareKg { get; init; }

    /// <summary>UTC timestamp of the Phase-2 head-tare capture.</summary>
    public DateTime? Phase2HeadTareAt { get; init; }

    /// <summary>Combined gross post-detach. KG.</summary>
    public decimal? Phase2CombinedKg { get; init; }

    /// <summary>UTC timestamp of the Phase-2 combined close.</summary>
    public DateTime? Phase2CombinedAt { get; init; }

    /// <summary>
    /// Computed: Phase2CombinedKg − Phase2HeadTareKg. Null until both
    /// Phase 2 numbers are populated.
    /// </summary>
    public decimal? EmptyContainerKg =>
        Phase2CombinedKg is null || Phase2HeadTareKg is null
            ? null
            : Phase2CombinedKg.Value - Phase2HeadTareKg.Value;

    /// <summary>
    /// Computed: ContainerCargoKg − EmptyContainerKg. Null until both
    /// are populated.
    /// </summary>
    public decimal? NetCargoKg =>
        ContainerCargoKg is null || EmptyContainerKg is null
            ? null
            : ContainerCargoKg.Value - EmptyContainerKg.Value;
}
