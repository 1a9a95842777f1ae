using System.Net.Http.Json;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// The alignment sensor is a little HTTP box on the yard LAN, polled rather
/// than subscribed to.
///
/// Two endpoints answer the same question. A plain register answers
/// <c>{ aligned }</c> to a GET. When the check path names the LMS stability
/// check, the question is asked with a POST and answered with
/// <c>{ status }</c>. The configuration decides which, never the operator.
/// </summary>
public sealed class RestLineSensorReader : ILineSensorReader
{
    private readonly HttpClient _http;
    private readonly string _checkUrl;
    private readonly bool _askLms;

    // The sensor this reader asks about when the LMS check is used.
    private readonly string _sensorId;
    private readonly string? _warehouseCode;
    private readonly Func<string, CancellationToken, Task<bool?>>? _askLmsAuthenticated;

    private readonly ILogger<RestLineSensorReader> _logger;
    private bool _centered;
    private bool _connected;
    private CancellationTokenSource? _cts;

    public bool IsTruckCentered => _centered;
    public bool IsConnected => _connected;

    // A URL that names no host is refused by the constructor, so a reader
    // that exists always has somewhere to ask.
    public bool IsAvailable => true;

    // The sensor can be asked at any time.
    public bool SupportsManualCheck => true;

    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<bool>? CenteredChanged;

    public RestLineSensorReader(AlignmentRestApiConfig config, ILogger<RestLineSensorReader> logger, string? sensorId = null, Func<string, CancellationToken, Task<bool?>>? askLmsAuthenticated = null, string? warehouseCode = null)
    {
        _logger = logger;
        // A blank or whitespace-only code is stored as null, so the POST body carries null rather
        // than an empty string.
        _warehouseCode = string.IsNullOrWhiteSpace(warehouseCode) ? null : warehouseCode.Trim();
        _askLmsAuthenticated = askLmsAuthenticated;

        var check = AlignmentRestUrl.Check(config);
        if (check is null)
        {
            throw new ArgumentException($"Alignment sensor base URL '{config.BaseUrl}' names no host to call.", nameof(config));
        }
        _checkUrl = check.AbsoluteUri;
        _askLms = AlignmentRestUrl.IsLmsStabilityCheck(config.CheckPath);
        // A missing sensor id becomes empty; an empty id skips the authenticated LMS call and
        // falls back to the plain POST.
        _sensorId = (sensorId ?? string.Empty).Trim();

        _http = new HttpClient
        {
            Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : 2000),
        };
        LineDeviceProbe.ApplyBasic(_http, config);
    }

    // ------------------------------------------------------------------
    // ILineSensorReader
    // ------------------------------------------------------------------

    public Task StartAsync(CancellationToken ct = default)
    {
        // Linked so either the caller's token or StopAsync ends the probe loop; a second
        // StartAsync replaces this source without cancelling the earlier loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Detached on purpose. If this loop stops, IsTruckCentered keeps
        // whatever the last successful probe reported.
        _ = ProbeLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    // Ask the sensor now and report what it says, rather than what the last
    // background probe found. Cancellation flows straight through, and every
    // other failure propagates after marking the reader disconnected.
    public async Task<bool> CheckCenteredAsync(CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("RestLineSensorReader: {Method} {Url}", _askLms ? "POST" : "GET", _checkUrl);
            var centered = await ReadCenteredAsync(ct);
            SetConnected(true);
            SetCentered(centered);
            return centered;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RestLineSensorReader: check failed — {Message}", ex.Message);
            SetConnected(false);
            throw;
        }
    }

    // ------------------------------------------------------------------
    // Protocol
    // ------------------------------------------------------------------

    /// <summary>One question, one answer, in whichever shape the endpoint takes.</summary>
    private async Task<bool> ReadCenteredAsync(CancellationToken ct)
    {
        if (!_askLms)
        {
            // A bare register is a GET and answers with the box's own word.
            var fromBox = await _http.GetFromJsonAsync<AlignmentCheckResponse>(_checkUrl, ct);
            // A null body or a missing "aligned" field reads as not centered, never as centered.
            return fromBox?.Aligned == true;
        }

        // When an authenticated LMS call is supplied and the sensor is named,
        // the question goes through it.
        if (_askLmsAuthenticated is not null && _sensorId.Length > 0)
        {
            // A null answer from the authenticated call counts as not centered.
            return await _askLmsAuthenticated.Invoke(_sensorId, ct) == true;
        }

        using var response = await _http
            .PostAsJsonAsync(_checkUrl, new { sensorId = _sensorId, warehouseCode = _warehouseCode }, ct);
        // A non-success status throws before the body is read, so an error page is never parsed as
        // an answer.
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<LmsStabilityAnswer>(ct);
        return answer?.Status == true;
    }

    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var centered = await ReadCenteredAsync(ct);
                SetConnected(true);
                SetCentered(centered);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // The box being off or busy is not a fault — keep the poll
                // loop rather than escalating.
                _logger.LogDebug("RestLineSensorReader: probe failed — {Message}", ex.Message);
                SetConnected(false);
            }

            try
            {
                // Polls every five seconds after each attempt, success or failure, so a dead box
                // is retried at the same pace.
                await Task.Delay(5000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void SetConnected(bool value)
    {
        // Events fire only on a change, so repeated identical probes raise nothing.
        if (value == _connected) return;
        _connected = value;
        ConnectionStateChanged?.Invoke(this, value);
    }

    private void SetCentered(bool value)
    {
        // Same edge-only rule as SetConnected; listeners see transitions, not every poll.
        if (value == _centered) return;
        _centered = value;
        _logger.LogDebug("RestLineSensorReader: IsTruckCentered → {State}", _centered);
        CenteredChanged?.Invoke(this, _centered);
    }

    private sealed class AlignmentCheckResponse
    {
        public bool Aligned { get; set; }
    }

    // The LMS stability answer: true when the reading is stable.
    private sealed class LmsStabilityAnswer
    {
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public bool Status { get; set; }
    }
}
