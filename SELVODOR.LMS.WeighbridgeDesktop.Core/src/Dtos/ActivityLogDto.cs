/*
 * Holds one activity-log entry as init-only properties with no logic, so every value is whatever
 * the deserializer or initializer set.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>Mirror of the server <c>ActivityLog</c> audit row.</summary>
public sealed class ActivityLogDto
{
    public Guid Id { get; init; }
    public Guid? WeighingId { get; init; }
    public string? WeighingNumber { get; init; }
    public string? EntryPassCode { get; init; }
    public string? EventKind { get; init; }
    /// <summary>
    /// BridgeId is a plain int, so an entry with no bridge value reads as 0 rather than null.
    /// </summary>
    public int BridgeId { get; init; }
    public string? BridgeName { get; init; }
    public string? WarehouseCode { get; init; }
    public string? TruckPlateNumber { get; init; }
    public decimal? WeightKg { get; init; }
    public string? OperatorName { get; init; }
    public string? SupervisorName { get; init; }
    public string? Detail { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Nothing here fixes the DateTime kind, so the time zone is whatever the source supplied.
    /// </summary>
    public DateTime OccurredAt { get; init; }
}
