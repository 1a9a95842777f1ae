/*
 * Reads option lists for master data pickers: trucks, service documents, cities, customer shipping
 * addresses, units of measure, storage and loading points. Each method throws LmsApiException on a
 * failed status and turns missing data into an empty list. Result counts are fixed here rather
 * than taken from callers: 25 for trucks and cities and 50 for service documents.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<List<TruckOptionDto>> GetTruckOptionsAsync(string? searchTerm = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetTruckOptionsAsync(searchTerm, 25, ct));

    public async Task<List<ServiceDocumentOptionDto>> GetServiceDocumentOptionsAsync(string? searchTerm = null, bool includeExhausted = false, string? warehouseCode = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetServiceDocumentOptionsAsync(searchTerm, includeExhausted, 50, warehouseCode, ct));

    /// <summary>
    /// A null searchTerm is sent as an empty string.
    /// </summary>
    public async Task<List<CityOptionDto>> SearchCitiesAsync(string searchTerm, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetCitiesAsync(searchTerm ?? string.Empty, 25, 1, ct));

    public async Task<List<CustomerShippingAddressOptionDto>> GetCustomerShippingAddressesAsync(Guid customerId, CancellationToken ct = default)
    {
        var response = await _refit.GetCustomerShippingAddressesAsync(customerId, ct);
        // These two endpoints carry their list in Data.Record rather than Data.Records, so
        // UnwrapList, which reads Records, cannot be used; the status check and the empty-list
        // fallback are written out by hand, here and in GetUomOptionsAsync.
        ThrowIfFailure(response.Meta);
        return response.Data?.Record?.ToList() ?? new List<CustomerShippingAddressOptionDto>();
    }

    public async Task<List<UomOptionDto>> GetUomOptionsAsync(CancellationToken ct = default)
    {
        var response = await _refit.GetUomOptionsAsync(ct);
        ThrowIfFailure(response.Meta);
        return response.Data?.Record?.ToList() ?? new List<UomOptionDto>();
    }

    /// <summary>
    /// warehouseCode must be supplied, while productCode, like storageCode below, may be null and
    /// is passed through as is.
    /// </summary>
    public async Task<List<StorageOptionDto>> GetStorageOptionsAsync(string warehouseCode, string? productCode = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetStorageOptionsAsync(warehouseCode, productCode, ct));

    public async Task<List<LoadingPointOptionDto>> GetLoadingPointOptionsAsync(string warehouseCode, string? storageCode = null, CancellationToken ct = default) =>
        UnwrapList(await _refit.GetLoadingPointOptionsAsync(warehouseCode, storageCode, ct));
}
