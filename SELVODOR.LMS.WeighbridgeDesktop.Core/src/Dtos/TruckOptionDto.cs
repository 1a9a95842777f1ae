/*
 * Init-only truck option whose Display label joins the plate number with the truck type name.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class TruckOptionDto
{
    public Guid Id { get; init; }
    public string PlateNumber { get; init; } = string.Empty;
    public string? Code { get; init; }
    public string? Name { get; init; }
    public string? TruckTypeCode { get; init; }
    public string? TruckTypeName { get; init; }
    public decimal TruckWeight { get; init; }
    public decimal TruckMaxWeight { get; init; }

    /// <summary>
    /// A null or blank type name gives the plate alone; otherwise the label is the plate, a dash,
    /// then the type name.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(TruckTypeName)
            ? PlateNumber
            : $"{PlateNumber} — {TruckTypeName}";
}
