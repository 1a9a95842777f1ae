using System.Net.Http.Headers;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

/// <summary>
/// Puts the signed-in operator's access token on each request as a Bearer header. A request
/// that already carries a token (for example a supervisor's own) keeps it.
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly ISessionStore _session;

    public BearerTokenHandler(ISessionStore session) => _session = session;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(request.Headers.Authorization?.Parameter) && !string.IsNullOrEmpty(_session.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        return base.SendAsync(request, ct);
    }
}
