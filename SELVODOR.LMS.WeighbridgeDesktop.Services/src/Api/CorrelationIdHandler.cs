/*
 * Makes sure each outgoing HTTP request carries a correlation header, reusing a value the caller
 * set or adding a new GUID. It then holds that ID in an OperatorContext scope while the request is
 * logged and sent, and warns when the response returns a different ID.
 */
using Microsoft.Extensions.Logging;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Observability;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

/// <summary>
/// Outbound HTTP handler that stamps a <c>X-Correlation-ID</c> header on every request
/// and logs it.
/// </summary>
public sealed class CorrelationIdHandler(ILogger<CorrelationIdHandler> logger) : DelegatingHandler
{
    private const string HeaderName = "X-Correlation-ID";

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // A header that is present but has no values counts as missing.
        if (!request.Headers.TryGetValues(HeaderName, out var existing) || !existing.Any())
        {
            request.Headers.TryAddWithoutValidation(HeaderName, Guid.NewGuid().ToString());
        }

        // Only the first value is used, so an ID set by the caller takes priority over a generated
        // one.
        var correlationId = request.Headers.GetValues(HeaderName).First();

        // The scope stays open until the method returns, covering the downstream send and the echo
        // check.
        using var _ = OperatorContext.BeginCorrelation(correlationId);
        logger.LogDebug("→ {Method} {Uri} [{Header}={CorrelationId}]",
            request.Method, request.RequestUri, HeaderName, correlationId);
        var response = await base.SendAsync(request, cancellationToken);

        // If the server echoes a different correlation ID, surface the drift.
        if (response.Headers.TryGetValues(HeaderName, out var echo))
        {
            var returned = echo.FirstOrDefault();
            // An empty echo is not treated as drift, and case differences are ignored.
            if (!string.IsNullOrEmpty(returned) &&
                !string.Equals(returned, correlationId, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning(
                    "Correlation-ID mismatch: sent={Sent} server-returned={Returned}",
                    correlationId, returned);
            }
        }

        return response;
    }
}
