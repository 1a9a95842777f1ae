/*
 * Init-only charge summary for one weighing; TotalCharge is its own stored value and is not
 * computed here from the three component charges.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class WeighingChargeDto
{
    public string WeighingNumber { get; init; } = string.Empty;
    public string TruckNumber { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string WarehouseCode { get; init; } = string.Empty;
    public decimal NetWeightKg { get; init; }
    /// <summary>
    /// Nullable, so a charge may carry no queue time.
    /// </summary>
    public DateTime? QueuedAt { get; init; }
    public decimal WeighCharge { get; init; }
    public decimal OvertimeCharge { get; init; }
    public decimal LoadingCharge { get; init; }
    public decimal TotalCharge { get; init; }
}
