namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Single row in the Offline Manual Weigh history grid. Mirrors server-side
/// <c>WeighInHistoryDto</c> (SELVODOR.LMS.WeighbridgeDesktop.Server/Services/OfflineManual) so
/// JSON deserialization lands cleanly. Read-only DTO — never sent back over the wire.
/// </summary>
public sealed class OfflineManualWeighHistoryDto
{
    /// <summary>
    /// Every field except Id is nullable, since a history row may be incomplete.
    /// </summary>
    public Guid Id { get; init; }
    public string? WeighingNumber { get; init; }
    public DateTime? WeighingDate { get; init; }
    public string? TruckPlateNumber { get; init; }
    public string? DocumentNumber { get; init; }
    public string? DocumentType { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerCode { get; init; }
    public string? ProductName { get; init; }
    public string? ProductCode { get; init; }
    public string? Project { get; init; }
    public string? VesselName { get; init; }
    public string? Remarks { get; init; }
    /// <summary>
    /// Netto comes from the server and is not recomputed here, so it may differ from Bruto minus
    /// Tare.
    /// </summary>
    public decimal? Tare { get; init; }
    public decimal? Bruto { get; init; }
    public decimal? Netto { get; init; }
    public int? BridgeId { get; init; }
}
