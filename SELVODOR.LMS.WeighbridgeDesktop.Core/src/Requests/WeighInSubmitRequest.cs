/*
 * Carries a weigh-in submission for an existing weighing id: captured weight and time, optional
 * line id, pro-rate and temporary flags, selected reference documents, and optional storage,
 * location, palka and packaging values.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed class WeighInSubmitRequest
{
    public Guid WeighingId { get; init; }
    public string? EntryPassCode { get; init; }
    public decimal Weight { get; init; }
    public DateTime WeightCapturedAt { get; init; }
    public Guid? WeighbridgeLineId { get; init; }
    public bool IsProRate { get; init; }
    public bool IsTemporary { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an untouched request serializes this as an empty JSON array
    /// rather than null.
    /// </summary>
    public List<RefDocItemDto> SelectedRefDocs { get; init; } = new();

    // Optional editable metadata posted alongside WEIGH IN — operator can correct
    // warehouse/location/palka/packaging before the weight is recorded.
    public string? StorageCode { get; init; }
    public string? StorageName { get; init; }
    public string? LocationCode { get; init; }
    public string? LocationName { get; init; }
    public string? Palka { get; init; }
    public string? PackagingName { get; init; }
    public decimal? PackagingAmount { get; init; }
}
