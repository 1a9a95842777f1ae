/*
 * Carries a second weighing for a transaction: captured weight and time, pro-rate, temporary and
 * sampling flags, seals, chosen reference documents and optional storage, location, palka and
 * packaging values.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed class SecondWeighRequest
{
    public Guid TransactionId { get; init; }
    public decimal Weight { get; init; }
    public DateTime WeightCapturedAt { get; init; }

    public bool IsProRate { get; init; }
    public bool IsTemporary { get; init; }
    public bool IsSampling { get; init; }

    public string? SealNumber { get; init; }
    public string? SjExternal { get; init; }

    /// <summary>
    /// Defaults to an empty list, whereas SamplingBags and SealNumbers default to null, so check
    /// those two before iterating.
    /// </summary>
    public List<RefDocItemDto> SelectedRefDocs { get; init; } = new();
    public List<string>? SamplingBags { get; init; }
    public List<string>? SealNumbers { get; init; }

    public string? Remarks { get; init; }
    public Guid? WeighbridgeLineId { get; init; }

    public string? StorageCode { get; init; }
    public string? StorageName { get; init; }
    public string? LocationCode { get; init; }
    public string? LocationName { get; init; }
    public string? Palka { get; init; }
    public string? PackagingName { get; init; }
    public decimal? PackagingAmount { get; init; }
}
