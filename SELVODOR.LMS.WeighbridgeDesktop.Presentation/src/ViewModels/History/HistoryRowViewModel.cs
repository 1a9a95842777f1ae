using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;

/// <summary>Table-bound projection of one <see cref="WeighingHistoryDto"/>; times shown in local time.</summary>
public sealed class HistoryRowViewModel(WeighingHistoryDto dto)
{
    public WeighingHistoryDto Dto { get; } = dto;

    public string WeighingNumber => Dto.WeighingNumber;
    public string EntryPassCode => Dto.EntryPassCode;
    public string TruckContainerNo => Dto.TruckContainerNo;
    public string CargoOwner => Dto.CargoOwner;
    public string ItemProduct => Dto.ItemProduct;
    public string Remarks => Dto.Remarks ?? string.Empty;
    public decimal EmptyWeight => Dto.EmptyWeight;
    public decimal FullWeight => Dto.FullWeight;
    public decimal NetWeight => Dto.NetWeight;
    public DateTime? EmptyWeightAt => Dto.EmptyWeightAt?.ToLocalTime();
    public DateTime? FullWeightAt => Dto.FullWeightAt?.ToLocalTime();

    /// <summary>The later of the two weigh times: when the record last changed.</summary>
    public DateTime? WeighingDate => EmptyWeightAt is { } e && FullWeightAt is { } f
        ? (e > f ? e : f)
        : EmptyWeightAt ?? FullWeightAt;

    public bool IsCompleted => string.Equals(Dto.Status?.Trim(), "COMPLETED", StringComparison.OrdinalIgnoreCase);
    public bool IsDetach => string.Equals(Dto.WeightmentType?.Trim(), "DETACH", StringComparison.OrdinalIgnoreCase);

    public string ModeDisplay => Dto.OperationMode == OperationMode.Inbound ? "IN" : "OUT";
    public string TypeDisplay => IsDetach ? "DETACH" : "NORMAL";
    public string StageDisplay => IsCompleted ? "Completed"
        : Dto.IsTemporary ? "Temporary"
        : "Awaiting WB OUT";

    /// <summary>The server's loading status as a key for the badge colour; empty when it sent none.</summary>
    public string LoadingStatusKey => (Dto.LoadingStatus ?? string.Empty).Trim().ToUpperInvariant();
    public string LoadingStatusDisplay => LoadingStatusKey.Replace('_', ' ');
}
