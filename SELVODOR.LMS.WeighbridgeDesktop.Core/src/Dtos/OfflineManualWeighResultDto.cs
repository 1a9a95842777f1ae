/*
 * Holds an offline manual weigh result: record id and number, completion flag, weights, optional
 * netto and product remainder fields.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>Mirror server OfflineManualWeighService result.</summary>
public sealed class OfflineManualWeighResultDto
{
    public Guid Id { get; init; }
    public string? WeighingNumber { get; init; }
    public bool IsCompleted { get; init; }
    /// <summary>
    /// EmptyWeight and FullWeight are non-nullable, unlike Netto, so an absent weight reads as 0.
    /// </summary>
    public decimal EmptyWeight { get; init; }
    public decimal FullWeight { get; init; }
    public decimal? Netto { get; init; }

    // Seed remaining product untuk KBS submit.
    public string? ProductCode { get; init; }
    public string? ProductName { get; init; }
    public decimal? ProductRemaining { get; init; }
    public string? Uom { get; init; }
}
