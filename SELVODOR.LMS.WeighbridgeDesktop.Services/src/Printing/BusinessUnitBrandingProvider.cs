using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Api;
using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// Fetches this terminal warehouse's customer branding from the backend once and shares it with
/// every printer and every slip for the rest of the session.
///
/// The logo is downloaded and cached as bytes deliberately, so printing a slip never has to
/// reach out to the network again.
///
/// If the backend leaves <c>code</c> or <c>name</c> empty the header simply goes blank, which is
/// why <see cref="FetchAsync"/> logs a warning rather than throwing.
/// </summary>
public sealed class BusinessUnitBrandingProvider : IBusinessUnitBrandingProvider
{
    private readonly IWeighbridgeRefitClient _api;
    private readonly ISessionStore _session;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<BusinessUnitBrandingProvider> _logger;

    private BusinessUnitBranding? _cached;
    private string? _cachedFor;   // re-fetched if the operator switches warehouse between prints
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BusinessUnitBrandingProvider(
        IWeighbridgeRefitClient api,
        ISessionStore session,
        IHttpClientFactory httpFactory,
        ILogger<BusinessUnitBrandingProvider> logger)
    {
        _api = api;
        _session = session;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<BusinessUnitBranding> GetAsync(CancellationToken ct = default)
    {
        // The cache is keyed by warehouse code, so a change of warehouse between prints forces a
        // new fetch.
        var warehouse = _session.WarehouseCode;
        // With no warehouse in the session there is nothing to ask for; the empty branding is
        // returned and not cached.
        if (string.IsNullOrWhiteSpace(warehouse))
            return BusinessUnitBranding.None;

        // Lock-free fast path; the check is repeated under the gate so two concurrent prints fetch
        // only once.
        if (_cached is not null && _cachedFor == warehouse)
            return _cached;

        await _gate.WaitAsync(ct);
        try
        {
            // Another caller may have filled the cache while this one waited on the gate.
            if (_cached is not null && _cachedFor == warehouse)
                return _cached;

            var (branding, cacheable) = await FetchAsync(warehouse, ct);

            // A failed attempt is deliberately not cached: caching the "no branding" fallback
            // would turn one transient API or network hiccup into an entire shift of slips
            // printed without a customer header.
            if (cacheable)
            {
                _cached = branding;
                _cachedFor = warehouse;
            }

            return branding;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The second value says whether the answer is worth remembering. A backend that answered
    /// "no branding" (no record) is a real answer and is cached; a failed call is not.
    /// </summary>
    private async Task<(BusinessUnitBranding Branding, bool Cacheable)> FetchAsync(
        string warehouse, CancellationToken ct)
    {
        try
        {
            // A missing response, missing data or missing record all count as "no business unit"
            // and are cached.
            var record = (await _api.GetBusinessUnitLogoAsync(warehouse, ct))?.Data?.Record;
            if (record is null)
            {
                _logger.LogWarning(
                    "[Branding] No business unit found for warehouse {Warehouse}.", warehouse);
                return (BusinessUnitBranding.None, Cacheable: true);
            }

            // Missing code or name become empty strings, which leaves the header blank rather than
            // failing.
            var code = record.Code?.Trim() ?? string.Empty;
            var name = record.Name?.Trim() ?? string.Empty;
            var logo = await FetchLogoAsync(record.LogoUrl, warehouse, ct);

            _logger.LogInformation(
                "[Branding] Warehouse {Warehouse} -> '{Name}', logo {State}.",
                warehouse, name, logo is null ? "failed, retried on the next print"
                    : logo.Length > 0 ? "loaded" : "not configured");

            // A logo that failed to download is not cached, so the next print tries it again.
            return (new BusinessUnitBranding(code, name, logo ?? Array.Empty<byte>()),
                    Cacheable: logo is not null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[Branding] Could not read the business unit for {Warehouse} — slips keep their existing header.",
                warehouse);
            // Any failure of the business unit call, including cancellation, prints with no
            // branding and is tried again on the next print.
            return (BusinessUnitBranding.None, Cacheable: false);
        }
    }

    /// <remarks>
    /// A logo that fails to download degrades to the slip's existing text header with a warning
    /// line — it must never be what stops a weigh going to the printer.
    ///
    /// The stored value need not be a URL. A value that already is an http(s) URL is used as-is;
    /// anything else is handed to the backend, which returns the address to download it from.
    /// </remarks>
    private async Task<byte[]?> FetchLogoAsync(string? logoUrl, string warehouse, CancellationToken ct)
    {
        // No logo configured is a real answer: an empty array, which the caller caches.
        if (string.IsNullOrWhiteSpace(logoUrl)) return Array.Empty<byte>();

        try
        {
            var downloadUrl = await ResolveDownloadUrlAsync(logoUrl, ct);
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                _logger.LogWarning("[Branding] No download URL for logo {Logo}.", logoUrl);
                // Null rather than empty, so the caller leaves the branding uncached.
                return null;    // treated as transient — retried on the next print
            }

            // The 10 second limit is linked to the caller's token, so either one ends the
            // download.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(LogoDownloadTimeout);
            using var http = _httpFactory.CreateClient();
            return await http.GetByteArrayAsync(downloadUrl, timeout.Token);
        }
        catch (Exception ex)
        {
            // Returned as null (not an empty array) so the caller knows this one is worth
            // retrying.
            _logger.LogWarning(ex,
                "[Branding] Logo download failed for {Warehouse}.", warehouse);
            return null;
        }
    }

    /// <summary>
    /// Turns a stored logo value into something <see cref="HttpClient"/> can fetch. Absolute http(s)
    /// URLs pass through untouched; anything else is handed to the backend to resolve.
    /// </summary>
    private async Task<string?> ResolveDownloadUrlAsync(string logoUrl, CancellationToken ct)
    {
        // Only absolute http or https values go straight to HttpClient; relative paths and other
        // schemes are resolved by the backend.
        if (Uri.TryCreate(logoUrl, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return logoUrl;

        var resolved = await _api.GetFileViewUrlAsync(logoUrl, ct);
        return resolved?.Data?.Record?.Url;
    }

    /// <summary>
    /// Bounds one logo download so a slow host holds up a print by at most 10 seconds.
    /// </summary>
    private static readonly TimeSpan LogoDownloadTimeout = TimeSpan.FromSeconds(10);
}
