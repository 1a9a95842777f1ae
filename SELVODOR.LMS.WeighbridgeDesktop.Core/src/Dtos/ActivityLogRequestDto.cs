namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Posted for each audit event. Only BridgeId, EventKind and OccurredAt are always filled.
/// </summary>
public sealed class ActivityLogRequestDto
{
    public Guid? WeighingId { get; init; }
    public string? WeighingNumber { get; init; }
    public string? EntryPassCode { get; init; }
    public string EventKind { get; init; } = string.Empty;
    public int BridgeId { get; init; }
    public string? BridgeName { get; init; }
    /// <summary>
    /// 2026-06-22 v1.8.161 — Warehouse Code filter klien-side. Bridge sudah ter-scope
    /// per warehouse sehingga field ini opsional; dikirim untuk pelaporan/agregat lintas
    /// bridge.
    /// </summary>
    public string? WarehouseCode { get; init; }
    public string? TruckPlateNumber { get; init; }
    public decimal? WeightKg { get; init; }
    public string? OperatorName { get; init; }
    /// <summary>
    /// Only the request carries SupervisorUserId. ActivityLogDto returns the supervisor's name
    /// alone.
    /// </summary>
    public Guid? SupervisorUserId { get; init; }
    public string? SupervisorName { get; init; }
    public string? Detail { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Not nullable, so an unset value is sent as DateTime.MinValue.
    /// </summary>
    public DateTime OccurredAt { get; init; }
}
