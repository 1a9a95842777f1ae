using System.Collections.Concurrent;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Realtime;

/// <summary>
/// Keeps one connection to the master's Sensor hub open and re-broadcasts every sensor change onto
/// the local event bus — so when another terminal closes a ticket, a light here goes green
/// instead of waiting for the next poll.
///
/// This is strictly an optimisation layered on top of polling. Every caller already settles its
/// sensors by asking the master, so when the connection will not open, when it drops, or when the
/// hub is unreachable altogether, each lane simply carries on exactly as it did before this
/// existed.
/// </summary>
public sealed class SignalRSensorStatusStream : ISensorStatusStream, IAsyncDisposable
{
    private readonly ISessionStore _session;
    private readonly ILogger<SignalRSensorStatusStream> _logger;

    /// <summary>
    /// Keys are sensor ids; the byte value is unused. Matching ignores case, so "S1" and "s1" count
    /// as one subscription.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _watched =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only one caller may build or start the connection at a time, so two lanes watching at once
    /// never create two connections.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);

    private HubConnection? _connection;

    /// <summary>Built once up front: reading BaseUrl per connection would let it change mid-flight.</summary>
    private readonly string _hubUrl;

    public event EventHandler<SensorStatusDto>? SensorChanged;

    public SignalRSensorStatusStream(
        IOptions<ApiSettings> apiSettings,
        ISessionStore session,
        ILogger<SignalRSensorStatusStream> logger)
    {
        _session = session;
        _logger = logger;
        _hubUrl = BuildHubUrl(apiSettings.Value.BaseUrl);
    }

    private static string BuildHubUrl(string? baseUrl) =>
        string.IsNullOrWhiteSpace(baseUrl) ? string.Empty : $"{baseUrl.TrimEnd('/')}/hubs/sensor";

    public async Task WatchAsync(IEnumerable<string> sensorIds, CancellationToken ct = default)
    {
        // Ids are recorded before the hub is reached, so a later reconnect still resubscribes them
        // even if this call fails. Only ids not already watched end up in added.
        var added = (sensorIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Where(id => _watched.TryAdd(id, 0))
            .ToArray();

        // No base URL means no hub; the ids stay recorded and the lane keeps polling.
        if (_hubUrl.Length == 0) return;

        try
        {
            var connection = await EnsureStartedAsync(ct);
            // Nothing new to ask for when every id was already watched; the start still runs so a
            // dropped connection is reopened.
            if (connection is not null && added.Length > 0)
                await connection.InvokeAsync("SubscribeSensors", added, ct);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex,
                "Sensor changes will not be pushed to this terminal; each lane still reads the master itself.");
        }
    }

    private async Task<HubConnection?> EnsureStartedAsync(CancellationToken ct)
    {
        await _startGate.WaitAsync(ct);
        try
        {
            // The connection is built once and reused; later calls only restart it when it is
            // fully disconnected.
            if (_connection is null)
            {
                var connection = new HubConnectionBuilder()
                    .WithUrl(_hubUrl, options =>
                    {
                        // Read per request — a token refreshed or an operator switched mid-run
                        // must not leave a stale identity riding the open connection.
                        options.AccessTokenProvider = () => Task.FromResult(_session.AccessToken);
                    })
                    .WithAutomaticReconnect()
                    .Build();

                connection.On<SensorStatusDto>("SensorChanged", sensor =>
                {
                    // A null payload is dropped rather than raised to subscribers.
                    if (sensor is not null) SensorChanged?.Invoke(this, sensor);
                });

                // A new connection has no memory of what this terminal asked for.
                connection.Reconnected += async _ => await ResubscribeAsync();

                _connection = connection;
            }

            // States other than Disconnected, such as Reconnecting, are left to the automatic
            // reconnect instead of calling StartAsync again.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await _connection.StartAsync(ct);
                // A fresh start sends every watched id, not only those added by this call.
                await ResubscribeAsync();
            }

            return _connection;
        }
        finally
        {
            _startGate.Release();
        }
    }

    private async Task ResubscribeAsync()
    {
        // Without a connection or any watched id there is nothing to send.
        if (_connection is null || _watched.IsEmpty) return;
        try { await _connection.InvokeAsync("SubscribeSensors", _watched.Keys.ToArray()); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not re-subscribe this terminal's sensors after reconnecting.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The connection is disposed before the gate so no start is left holding a disposed
        // semaphore.
        if (_connection is not null) await _connection.DisposeAsync();
        _startGate.Dispose();
    }
}
