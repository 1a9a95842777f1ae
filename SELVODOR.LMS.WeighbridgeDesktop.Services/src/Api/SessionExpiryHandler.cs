using System.Net;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

/// <summary>
/// Reports an access token the server no longer accepts.
/// </summary>
/// <remarks>
/// <para>
/// A <c>401</c> on a request made while the operator is signed in is reported to
/// <see cref="ISessionStore.ExpireSession"/>, and the handler stops there: it never
/// navigates and never extends the session.
/// </para>
/// <para>
/// GET requests for the weighbridge configuration and the identity permission probe are
/// exempt: a <c>401</c> on one of them is logged and the operator's session is left alone.
/// </para>
/// </remarks>
public sealed class SessionExpiryHandler : DelegatingHandler
{
    private readonly ISessionStore _session;
    private readonly ILogger<SessionExpiryHandler> _logger;

    public SessionExpiryHandler(ISessionStore session, ILogger<SessionExpiryHandler> logger)
    {
        _session = session;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The response is awaited first, so the 401 check below sees the server's status and the
        // request itself always goes through unchanged.
        var response = await base.SendAsync(request, ct);

        // Only a 401 while signed in matters; a 401 during sign-in or after the session has ended
        // passes straight back to the caller.
        if (response.StatusCode != HttpStatusCode.Unauthorized || !_session.IsAuthenticated)
        {
            return response;
        }

        if (IsConfigurationRead(request) || IsPermissionProbe(request))
        {
            // These calls are exempt — see the remarks.
            _logger.LogWarning(
                "HTTP 401 on {Method} {Path} — the operator's session is left alone.",
                request.Method, request.RequestUri?.AbsolutePath);
            return response;
        }

        _logger.LogWarning(
            "HTTP 401 on {Method} {Path} — session ended. It is extended only from the countdown.",
            request.Method, request.RequestUri?.AbsolutePath);

        // Called after the exemption checks, so an exempt GET never ends the session.
        _session.ExpireSession();

        return response;
    }

    /// <summary>
    /// A prefix match, case-insensitive, so any path under the config route is exempt, but only for
    /// GET; a POST to the same path still ends the session.
    /// </summary>
    private static bool IsConfigurationRead(HttpRequestMessage request)
        => request.Method == HttpMethod.Get
           && (request.RequestUri?.AbsolutePath.StartsWith(
                   "/api/weighbridge/config", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Same rule as the configuration read: GET only, matched by path prefix ignoring case.
    /// </summary>
    private static bool IsPermissionProbe(HttpRequestMessage request)
        => request.Method == HttpMethod.Get
           && (request.RequestUri?.AbsolutePath.StartsWith(
                   "/api/identity/permission/has", StringComparison.OrdinalIgnoreCase) ?? false);
}
