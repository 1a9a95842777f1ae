/*
 * Fetches a page of weighing history and reshapes each backend item into the desktop's history
 * row. Filters are normalised before the call: blank text becomes null, the date range is widened
 * to whole days, and a descending sort on weighing date is requested as a JSON string. The mapped
 * rows are then sorted again locally by full-weight time, falling back to empty-weight time. The
 * rows go into a PagedResult whose paging numbers come from the server when present and from the
 * arguments otherwise.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Globalization;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<PagedResult<WeighingHistoryDto>> GetHistoryAsync(
        int page = 1, int limit = 20, DateTime? dateFrom = null, DateTime? dateTo = null,
        string? keyword = null, OperationMode? operationMode = null,
        string? warehouseCode = null, string? gateArea = null,
        CancellationToken ct = default)
    {
        // The Refit call takes limit before page, and the two date strings come after the token.
        // dateFrom is cut to midnight and dateTo to midnight of the next day, so all of dateTo is
        // covered; each is converted to UTC, with a value of unspecified kind treated as local,
        // and sent as a round-trip "O" string. Example: dateTo at day D 14:00 becomes D+1 00:00
        // before conversion.
        var response = await _refit.GetHistoryAsync(
            limit, page,
            string.IsNullOrWhiteSpace(keyword) ? null : keyword,
            "{\"WeighingDate\":\"DESC\"}",
            operationMode?.ToString(),
            string.IsNullOrWhiteSpace(warehouseCode) ? null : warehouseCode,
            string.IsNullOrWhiteSpace(gateArea) ? null : gateArea,
            ct,
            dateFrom?.Date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            dateTo?.Date.AddDays(1).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

        // Meta.Status is not checked, and a missing Data or Records gives an empty page rather
        // than an exception.
        var source = response.Data?.Records ?? System.Array.Empty<WeighingBackendItemDto>();
        var pagination = response.Meta.Pagination;

        // The local sort orders rows only within this page; a row with neither time set has a null
        // key, which OrderByDescending places last.
        var items = source
            .Select(MapToHistoryDto)
            .OrderByDescending(d => d.FullWeightAt ?? d.EmptyWeightAt)
            .ToList();

        // Total prefers the server's ResolvedTotal; without pagination metadata it equals this
        // page's row count.
        return new PagedResult<WeighingHistoryDto>
        {
            Items = items,
            Page = pagination?.Page ?? page,
            Limit = pagination?.Limit ?? limit,
            Total = pagination?.ResolvedTotal ?? items.Count
        };
    }

    /// <summary>
    /// Time of the first weighing: the captured weigh-in time if present, else WeighInTime for a
    /// completed record and WeighingDate for one still open.
    /// </summary>
    private static DateTime? FirstWeighedAt(WeighingBackendItemDto b) =>
        b.WeighInCapturedAt ?? (IsCompleted(b) ? b.WeighInTime : b.WeighingDate);

    /// <summary>
    /// A second weighing time exists only for a completed record, taken from WeighOutTime with
    /// WeighingDate as fallback; open records give null.
    /// </summary>
    private static DateTime? SecondWeighedAt(WeighingBackendItemDto b) =>
        IsCompleted(b) ? (b.WeighOutTime ?? b.WeighingDate) : null;

    /// <summary>
    /// Status is trimmed and compared ignoring case, so " completed " counts; a null status is not
    /// completed.
    /// </summary>
    private static bool IsCompleted(WeighingBackendItemDto b) =>
        string.Equals(b.Status?.Trim(), "COMPLETED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Backend nulls become empty strings, false or zero. Any OperationMode other than Inbound,
    /// null included, maps to Outbound. FirstWeighingIsTare decides which weighing time belongs to
    /// the empty weight: when true the first weighing is the empty one, otherwise the second is.
    /// TruckContainerNo takes the plate number and falls back to the container number when the
    /// plate is blank.
    /// </summary>
    private static WeighingHistoryDto MapToHistoryDto(WeighingBackendItemDto b) => new()
    {
        Id = b.Id,
        WeighingNumber = b.WeighingNumber ?? string.Empty,
        EntryPassCode = b.EntryPassCode ?? string.Empty,
        BridgeInLineId = b.BridgeInLineId,
        BridgeOutLineId = b.BridgeOutLineId,
        OperationMode = b.OperationMode?.Equals("Inbound", StringComparison.OrdinalIgnoreCase) == true
            ? OperationMode.Inbound : OperationMode.Outbound,
        Status = b.Status ?? string.Empty,
        WeightmentType = b.WeightmentType ?? string.Empty,
        LoadingStatus = b.CurrentLoadingStatus ?? string.Empty,
        GateArea = b.GateArea ?? string.Empty,
        TruckContainerNo = FirstNonEmpty(b.TruckPlateNumber, b.ContainerNo),
        Vessel = b.VesselName ?? string.Empty,
        SjExternal = b.SjExternal ?? string.Empty,
        DocNo = b.DocNo ?? string.Empty,
        DeliveryNo = b.DeliveryNo ?? string.Empty,
        Transporter = b.TransporterName ?? string.Empty,
        CargoOwner = b.CustomerName ?? string.Empty,
        ItemProduct = b.ProductName ?? string.Empty,
        Packaging = b.PackagingName ?? string.Empty,
        Project = b.ProjectCode ?? string.Empty,
        Warehouse = b.WarehouseCode ?? string.Empty,
        Location = b.LocationCode ?? string.Empty,
        Destination = b.DestinationName ?? string.Empty,
        Address = b.Address ?? string.Empty,
        ShipTo = b.ShipToName ?? string.Empty,
        ConsigneeDestination = b.ConsigneeDestination ?? string.Empty,
        QrEncryptedWeighingNo = b.QrEncryptedWeighingNo ?? string.Empty,
        TargetWeightKg = b.TargetWeight,
        LoyaltyQrEligible = b.LoyaltyQrEligible ?? false,
        EmptyWeight = b.Tare ?? 0,
        FullWeight = b.Bruto ?? 0,
        EmptyWeightAt = b.FirstWeighingIsTare ? FirstWeighedAt(b) : SecondWeighedAt(b),
        FullWeightAt = b.FirstWeighingIsTare ? SecondWeighedAt(b) : FirstWeighedAt(b),
        NetWeight = b.Netto ?? 0,
        IsSampling = b.IsSampling,
        IsProRate = b.IsProrate,
        IsTemporary = b.IsTemporary,
        Remarks = b.WbRemarks
    };

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, or an empty string when there
    /// is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
}
