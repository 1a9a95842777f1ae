namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// 2026-06-27 v1.8.165 — mirror of server-side AllocationProgress.
/// Surfaced on WEIGH IN (Phase 1) and WEIGH OUT (Phase 2) review screens.
/// </summary>
public sealed class AllocationProgressDto
{
    /// <summary>Basis quantity pelunasan = nett DO (DeliveryOrder). Dipakai saat DO jadi basis quantity.</summary>
    public const string DeliveryOrderBasis = "DO";

    public bool RequiresApproval { get; init; }
    public string? VesselName { get; init; }
    public string? RefDocNumber { get; init; }
    public string? Basis { get; init; }
    /// <summary>
    /// Percent values, for example 85 with a threshold of 100. Keep these on the same percent scale
    /// as BaseQuantity.
    /// </summary>
    public decimal ProgressPct { get; init; }
    public decimal ThresholdPct { get; init; }
    public decimal BaseQuantity { get; init; }
    public decimal TotalActualNetto { get; init; }
    public decimal PendingNetto { get; init; }
    public string? Message { get; init; }

    /// <summary>True bila basis quantity = DO (pelunasan berbasis nett DO).</summary>
    public bool IsDeliveryOrderBasis =>
        string.Equals(Basis?.Trim(), DeliveryOrderBasis, StringComparison.OrdinalIgnoreCase);

    /// <summary>Nama basis untuk tampilan operator/softcopy ("DO target weight" atau "Bill of Lading").</summary>
    public string BaseQuantityName =>
        IsDeliveryOrderBasis ? "DO target weight" : "Bill of Lading";
}
