namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Measures round-trip latency against the LMS API's cheap health endpoint
/// (.../api/v5/health). "Heartbeat" in the weighbridge UI sense — most
/// hardware here already speaks TCP keepalive for its connection state, so
/// this is specifically for showing API link quality, independent of any
/// weighbridge line's hardware connection state (line
/// sensors/gates connect to their own IP; this is the backend API only).
/// </summary>
public interface ILatencyProbe
{
    /// <summary>
    /// Raised after every probe (~1/s). True when the endpoint answered 200;
    /// int is the round-trip time in milliseconds (measured regardless of
    /// success: a fast 500 still yields a latency reading but Ok=false).
    /// </summary>
    event EventHandler<(bool Ok, int LatencyMs)>? LatencyMeasured;

    /// <summary>
    /// Starts (or re-targets) the background loop. <paramref name="baseUrl"/>
    /// must already include the /api/v5/ suffix — use
    /// <c>IApiConnectionStore.ApiBaseUrl</c>; this probe does not re-normalize.
    /// Calling again replaces both the base URL and the interval cleanly
    /// (cancels the previous loop first).
    /// </summary>
    void Start(string baseUrl, TimeSpan interval);

    /// <summary>Single one-shot probe, same success/failure events. Diagnostic use.</summary>
    Task ProbeOnceAsync(CancellationToken ct = default);
}
