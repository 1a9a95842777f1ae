/*
 * Holds one weighing record as received from the backend. Every property is init-only, so its
 * value is fixed once the object is built or deserialised.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

public sealed class WeighingBackendItemDto
{
    /// <summary>
    /// A non-nullable Guid, so it always has a value even when the source omits it.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// `default!` only silences the nullability warning. These non-nullable strings stay null until
    /// a value is assigned, so a record built without them still reads null.
    /// </summary>
    public string OperationMode { get; init; } = default!;

    public string GateArea { get; init; } = default!;

    /// <summary>
    /// Nullable ids, so an absent line is null rather than an empty Guid.
    /// </summary>
    public Guid? BridgeInLineId { get; init; }

    public Guid? BridgeOutLineId { get; init; }

    public string WeightmentType { get; init; } = default!;

    public string Status { get; init; } = default!;

    public string? CurrentLoadingStatus { get; init; }

    public string WeighingNumber { get; init; } = default!;

    public Guid EntryPassId { get; init; }

    public string EntryPassCode { get; init; } = default!;

    public string? ContainerNo { get; init; }

    public string? TruckPlateNumber { get; init; }

    public string? VesselName { get; init; }

    public string? SjExternal { get; init; }

    public string? DocNo { get; init; }

    public string? DeliveryNo { get; init; }

    public string? WarehouseCode { get; init; }

    public string? StorageName { get; init; }

    public string? LocationCode { get; init; }

    public string? ProjectCode { get; init; }

    public string? CustomerName { get; init; }

    public string? ProductName { get; init; }

    public string? TransporterName { get; init; }

    public string? DestinationName { get; init; }

    public string? Address { get; init; }

    public string? ConsigneeDestination { get; init; }

    public string? ShipToName { get; init; }

    public string? QrEncryptedWeighingNo { get; init; }

    /// <summary>
    /// Three states: true, false, or null when the source gave no value.
    /// </summary>
    public bool? LoyaltyQrEligible { get; init; }

    public string? PackagingName { get; init; }

    /// <summary>
    /// These DateTime values carry no offset of their own; consumers must agree on whether they are
    /// local or UTC.
    /// </summary>
    public DateTime? WeighingDate { get; init; }

    public DateTime? WeighInTime { get; init; }

    public DateTime? WeighInCapturedAt { get; init; }

    public DateTime? WeighOutTime { get; init; }

    /// <summary>
    /// A plain bool, so a missing value reads as false.
    /// </summary>
    public bool FirstWeighingIsTare { get; init; }

    /// <summary>
    /// Nullable decimals keep "no value" distinct from a weight of zero.
    /// </summary>
    public decimal? Tare { get; init; }

    public decimal? Bruto { get; init; }

    public decimal? Netto { get; init; }

    public decimal? TargetWeight { get; init; }

    public bool IsSampling { get; init; }

    public bool IsProrate { get; init; }

    public bool IsTemporary { get; init; }

    public bool IsSealNumber { get; init; }

    public string? Remarks { get; init; }

    public string? WbRemarks { get; init; }
}
