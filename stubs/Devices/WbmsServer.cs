// Part of the device stand-in (stubs/Devices): the WBMS stability sensor's HTTP start/stop calls.
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>
/// The stability sensor box (WBMS) for the client's WbmsStabilitySensor and the Configuration
/// screen's stability test: <c>GET …/sensorStart?deviceid=ID</c> opens a session for that sensor,
/// <c>GET …/sensorStop?deviceid=ID</c> closes it; both answer 200 with the sensor's state. No
/// deviceid: 400; any other path: 404. One request per connection (Connection: close).
/// </summary>
public sealed class WbmsServer : LoopbackTcpServer
{
    private readonly HashSet<string> _running = new(StringComparer.OrdinalIgnoreCase);

    public WbmsServer(int port = 8092) : base(port) { }

    protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
    {
        var stream = client.GetStream();
        if (await ReadRequestLineAsync(stream, ct) is not { } requestLine) return;
        var target = requestLine.ElementAtOrDefault(1) ?? "/";
        var (status, body) = Answer(target);
        var json = Encoding.UTF8.GetBytes(body);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n"), ct);
        await stream.WriteAsync(json, ct);
        await stream.FlushAsync(ct);
        client.Client.Shutdown(SocketShutdown.Send);
        Say($"wbms: {peer} GET {target} -> {status}");
    }

    private (string Status, string Body) Answer(string target)
    {
        var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
        var path = target.Split('?')[0].TrimEnd('/');
        var device = query.Split('&').Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0].Equals("deviceid", StringComparison.OrdinalIgnoreCase))
            .Select(p => Uri.UnescapeDataString(p[1]).Trim()).FirstOrDefault(d => d.Length > 0);
        var start = path.EndsWith("/sensorStart", StringComparison.OrdinalIgnoreCase);
        if (!start && !path.EndsWith("/sensorStop", StringComparison.OrdinalIgnoreCase))
            return ("404 Not Found", "{\"message\":\"unknown path\"}");
        if (device is null) return ("400 Bad Request", "{\"message\":\"deviceid is required\"}");
        bool changed;
        lock (_running) changed = start ? _running.Add(device) : _running.Remove(device);
        Say($"wbms: sensor {device} {(start ? "STARTED" : "STOPPED")}{(changed ? "" : start ? " (already running)" : " (was not running)")}");
        return ("200 OK", System.Text.Json.JsonSerializer.Serialize(new { deviceId = device, running = start }));
    }
}
