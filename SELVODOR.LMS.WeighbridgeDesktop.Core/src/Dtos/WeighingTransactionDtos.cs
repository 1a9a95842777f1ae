/*
 * Data shapes for the weighing flow: a weighment plan, the live transaction, a history record, and
 * the weigh-in and weigh-out results. Most of them share the entry pass code, weighing number,
 * operation mode and selected reference document items. None of them compute anything, and
 * NetWeight is stored next to the empty and full weights instead of being derived from them.
 * Strings default to empty and lists to new instances, so unset text and item lists are not null
 * unless they are set to null.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class WeighmentPlanDto
{
    public string EntryPassCode { get; init; } = string.Empty;
    public string WeighingNumber { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a plan may carry no weighing date.
    /// </summary>
    public DateTime? WeighingDate { get; init; }
    public OperationMode OperationMode { get; init; }
    public string TruckContainerNo { get; init; } = string.Empty;
    public string SjExternal { get; init; } = string.Empty;
    public string ReferenceCode { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string Vessel { get; init; } = string.Empty;
    public string Project { get; init; } = string.Empty;
    public string CargoOwner { get; init; } = string.Empty;
    public string ItemProduct { get; init; } = string.Empty;
    public string Transporter { get; init; } = string.Empty;
    public string DriverName { get; init; } = string.Empty;
    public string Warehouse { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string RefDoc { get; init; } = string.Empty;
    public string Packaging { get; init; } = string.Empty;
    public string Destination { get; init; } = string.Empty;
    public string ShipTo { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public List<RefDocItemDto> RefDocItems { get; init; } = new();
}

/// <summary>
/// State of one transaction; Stage and AwaitingSecondWeighing are separate fields, and nothing here
/// keeps them consistent with each other.
/// </summary>
public sealed class WeighingTransactionDto
{
    public Guid Id { get; init; }
    public string EntryPassCode { get; init; } = string.Empty;
    public string WeighingNumber { get; init; } = string.Empty;
    /// <summary>
    /// Nullable here, but in WeighingHistoryDto it is a string that defaults to empty, so mapping
    /// between the two has to handle null.
    /// </summary>
    public string? QrEncryptedWeighingNo { get; init; }
    public OperationMode OperationMode { get; init; }
    public WeighingStage Stage { get; init; }
    /// <summary>
    /// A weight defaults to zero, so only its nullable timestamp can show that a side was never
    /// weighed.
    /// </summary>
    public decimal EmptyWeight { get; init; }
    public DateTime? EmptyWeightAt { get; init; }
    public decimal FullWeight { get; init; }
    public DateTime? FullWeightAt { get; init; }
    /// <summary>
    /// Stored, not derived: full 30000 and empty 12000 give 18000 only if the source sets that
    /// value.
    /// </summary>
    public decimal NetWeight { get; init; }
    public bool IsProRate { get; init; }
    public bool IsTemporary { get; init; }
    public bool IsSampling { get; init; }
    public string? SealNumber { get; init; }
    public string? Remarks { get; init; }
    public List<RefDocItemDto> SelectedRefDocs { get; init; } = new();
    public bool AwaitingSecondWeighing { get; init; }
    public bool LoyaltyQrEligible { get; init; }
}

/// <summary>
/// Adds status, routing and shipping details to the transaction fields; Status, WeightmentType and
/// LoadingStatus are plain strings, not enums like OperationMode.
/// </summary>
public sealed class WeighingHistoryDto
{
    public Guid Id { get; init; }
    public string EntryPassCode { get; init; } = string.Empty;
    public string WeighingNumber { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public OperationMode OperationMode { get; init; }
    public string WeightmentType { get; init; } = string.Empty;
    public string LoadingStatus { get; init; } = string.Empty;
    public string GateArea { get; init; } = string.Empty;
    /// <summary>
    /// Nullable line ids, so either the bridge-in or the bridge-out line may be absent.
    /// </summary>
    public Guid? BridgeInLineId { get; init; }
    public Guid? BridgeOutLineId { get; init; }
    /// <summary>
    /// Null means no target weight was set, which differs from a target of zero.
    /// </summary>
    public decimal? TargetWeightKg { get; init; }
    public string TruckContainerNo { get; init; } = string.Empty;
    public string Transporter { get; init; } = string.Empty;
    public string CargoOwner { get; init; } = string.Empty;
    public string ItemProduct { get; init; } = string.Empty;
    public string SjExternal { get; init; } = string.Empty;
    public string DocNo { get; init; } = string.Empty;
    public string DeliveryNo { get; init; } = string.Empty;
    public string Packaging { get; init; } = string.Empty;
    public string Vessel { get; init; } = string.Empty;
    public string Project { get; init; } = string.Empty;
    public string Warehouse { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string Destination { get; init; } = string.Empty;
    public string ConsigneeDestination { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string ShipTo { get; init; } = string.Empty;
    public decimal EmptyWeight { get; init; }
    public DateTime? EmptyWeightAt { get; init; }
    public decimal FullWeight { get; init; }
    public DateTime? FullWeightAt { get; init; }
    public decimal NetWeight { get; init; }
    public bool IsProRate { get; init; }
    public bool IsTemporary { get; init; }
    public bool IsSampling { get; init; }
    public string? SealNumber { get; init; }
    public string? Remarks { get; init; }
    public List<RefDocItemDto> SelectedRefDocs { get; init; } = new();
    public bool LoyaltyQrEligible { get; init; }
    public string QrEncryptedWeighingNo { get; init; } = string.Empty;
}

/// <summary>
/// WeighingNumber is nullable, so a weigh-in result may carry only the Id.
/// </summary>
public sealed class WeighInResultDto
{
    public Guid Id { get; init; }
    public string? WeighingNumber { get; init; }
}

public sealed class WeighOutResultDto
{
    public Guid Id { get; init; }
    public string? WeighingNumber { get; init; }
    /// <summary>
    /// Null means no net weight came back, which differs from a net weight of zero.
    /// </summary>
    public decimal? Netto { get; init; }
}
