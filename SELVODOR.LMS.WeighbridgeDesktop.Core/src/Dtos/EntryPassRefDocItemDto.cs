/*
 * Describes one reference-document line, with its type, storage, quantities, bag total and unit,
 * set only at initialization.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class EntryPassRefDocItemDto
{
    public string ReferenceDoc { get; init; } = string.Empty;
    public string ReferenceType { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so an item built without setting IsSelected counts as selected.
    /// </summary>
    public bool IsSelected { get; init; } = true;
    public string? StorageCode { get; init; }
    public string? StorageName { get; init; }
    /// <summary>
    /// The quantities are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public decimal? PlannedQuantity { get; init; }
    public decimal? RemainingQuantity { get; init; }
    public decimal? TakenQuantity { get; init; }
    public decimal? TotalBags { get; init; }
    public Guid? UomId { get; init; }
    public string? UomName { get; init; }
}
