using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// The stability sensor that WBMS runs: a start call when the entry pass is scanned and a stop
/// call after submit or clear, both carrying the line's sensor id as <c>deviceid</c>. When WBMS
/// does not confirm a stop, LMS is told directly (<c>POST {lms}{LmsStopPath}?deviceid=</c>).
/// </summary>
public sealed class WbmsStabilitySensor : IStabilitySensor
{
    private static readonly HttpClient SharedHttp = new();

    private readonly AlignmentSensorConfig _config;
    private readonly ILogger<WbmsStabilitySensor> _logger;
    private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;
    private readonly string _lmsBaseUrl;
    private readonly string _sensorId;

    /// <param name="send">Sends one request; null sends it over a shared HttpClient.</param>
    /// <param name="warehouseCode">The line's warehouse; the stop calls name the sensor alone.</param>
    public WbmsStabilitySensor(
        AlignmentSensorConfig? config,
        ILogger<WbmsStabilitySensor> logger,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>? send = null,
        string? lmsBaseUrl = null,
        string? sensorId = null,
        string? warehouseCode = null)
    {
        _config = config ?? new AlignmentSensorConfig();
        _logger = logger;
        _send = send ?? ((request, ct) => SharedHttp.SendAsync(request, ct));
        _lmsBaseUrl = lmsBaseUrl ?? string.Empty;
        _sensorId = (sensorId ?? string.Empty).Trim();
    }

    public bool IsUsed => _config.Mode != AlignmentSensorMode.None && StartUrl is not null;
    public bool IsRunning { get; private set; }

    private string? StartUrl => WbmsSensorUrl.Build(_config.WbmsBaseUrl, _config.WbmsStartPath, WbmsSensorUrl.DefaultStartPath, _sensorId);
    private string? StopUrl => WbmsSensorUrl.Build(_config.WbmsBaseUrl, _config.WbmsStopPath, WbmsSensorUrl.DefaultStopPath, _sensorId);

    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        if (!IsUsed) return true;
        var ok = await CallAsync(HttpMethod.Get, StartUrl!, ct);
        if (ok) IsRunning = true;
        return ok;
    }

    public async Task<bool> StopAsync(CancellationToken ct = default)
    {
        if (!IsUsed) return true;
        var ok = StopUrl is { } stop && await CallAsync(HttpMethod.Get, stop, ct);
        if (!ok && WbmsSensorUrl.Build(_lmsBaseUrl, WbmsSensorUrl.LmsStopPath(_config.LmsStopPath),
                WbmsSensorUrl.DefaultLmsStopPath, _sensorId) is { } lmsStop)
        {
            ok = await CallAsync(HttpMethod.Post, lmsStop, ct);
        }
        if (ok) IsRunning = false;
        return ok;
    }

    /// <summary>Ends the current wait so the next truck starts afresh; true when nothing was running.</summary>
    public Task<bool> ResetAsync(CancellationToken ct = default)
        => IsRunning ? StopAsync(ct) : Task.FromResult(true);

    private async Task<bool> CallAsync(HttpMethod method, string url, CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_config.RestApi.TimeoutMs > 0 ? _config.RestApi.TimeoutMs : 2000);
            using var request = new HttpRequestMessage(method, url);
            using var response = await _send(request, timeout.Token);
            _logger.LogInformation("WbmsStabilitySensor: {Method} {Url} → {Status}", method, url, (int)response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("WbmsStabilitySensor: {Method} {Url} failed — {Message}", method, url, ex.Message);
            return false;
        }
    }
}
