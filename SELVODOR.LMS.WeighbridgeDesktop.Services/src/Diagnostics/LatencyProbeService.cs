/*
 * Measures the round-trip time to a stored base URL, either once or in a background loop begun by
 * Start. Start swaps the URL and cancels any earlier loop under a lock, and each probe reads the
 * URL under the same lock. Results go out through LatencyMeasured on whatever thread the probe
 * finishes on. Dispose cancels the current loop.
 */
using System.Diagnostics;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Diagnostics;

/// <summary>
/// Times a GET to the API base URL through the "latency" HttpClient, once on demand or on a
/// repeating loop, and reports each result through <see cref="LatencyMeasured"/>.
/// </summary>
public sealed class LatencyProbeService : ILatencyProbe, IDisposable
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<LatencyProbeService> _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _loop;
    private string _baseUrl = string.Empty;

    public LatencyProbeService(IHttpClientFactory httpFactory, ILogger<LatencyProbeService> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public event EventHandler<(bool Ok, int LatencyMs)>? LatencyMeasured;

    public void Start(string baseUrl, TimeSpan interval)
    {
        CancellationTokenSource loop;
        lock (_gate)
        {
            // The previous loop's token is cancelled, so that loop ends at its next request or
            // delay.
            _loop?.Cancel();
            _loop?.Dispose();
            _baseUrl = baseUrl ?? string.Empty;
            _loop = loop = new CancellationTokenSource();
        }
        // The loop task is not awaited. A zero or negative interval falls back to five seconds.
        _ = RunAsync(interval > TimeSpan.Zero ? interval : TimeSpan.FromSeconds(5), loop.Token);
    }

    public async Task ProbeOnceAsync(CancellationToken ct = default)
    {
        string baseUrl;
        lock (_gate) baseUrl = _baseUrl;
        var watch = Stopwatch.StartNew();
        bool ok;
        try
        {
            // An empty or unparsable URL reports (false, 0) without timing anything, as happens
            // before Start has set one.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var url))
            {
                LatencyMeasured?.Invoke(this, (false, 0));
                return;
            }
            var http = _httpFactory.CreateClient("latency");
            // Each probe gets its own five-second cap, linked to the caller's token, so a hung
            // server ends as a failure instead of stalling the loop.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Only the headers are awaited, so the timing covers reaching the server rather than
            // downloading the body.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            ok = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's cancellation propagate. A timeout or network error is
            // logged at debug level and reported as not OK.
            _logger.LogDebug("LatencyProbe: {Url} failed — {Message}", baseUrl, ex.Message);
            ok = false;
        }
        // Failures are timed too, so a probe that times out reports roughly 5000 ms with ok set to
        // false.
        LatencyMeasured?.Invoke(this, (ok, (int)watch.ElapsedMilliseconds));
    }

    private async Task RunAsync(TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ProbeOnceAsync(ct);
            // Cancelling the delay ends the loop quietly.
            try { await Task.Delay(interval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _loop?.Cancel();
            _loop?.Dispose();
            _loop = null;
        }
    }
}
