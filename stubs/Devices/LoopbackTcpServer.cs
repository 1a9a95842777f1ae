// Part of the device stand-in (stubs/Devices): the TCP listener plumbing the device classes share.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>
/// A TCP server bound to 127.0.0.1 only. Port 0 picks a free port; <see cref="Port"/> holds the
/// bound one after <see cref="Start"/>. Every accepted connection runs <see cref="HandleAsync"/>
/// on its own task, so several clients are served at once.
/// </summary>
public abstract class LoopbackTcpServer : IAsyncDisposable
{
    private readonly int _requestedPort;
    private readonly ConcurrentDictionary<TcpClient, Task?> _clients = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task _acceptLoop = Task.CompletedTask;

    protected LoopbackTcpServer(int port) => Port = _requestedPort = port;

    /// <summary>The bound port (the requested one before <see cref="Start"/>).</summary>
    public int Port { get; private set; }

    /// <summary>Where the device writes what it does; null = silent.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Connections currently open.</summary>
    public int ClientCount => _clients.Count;

    protected ICollection<TcpClient> Clients => _clients.Keys;

    public virtual void Start()
    {
        if (_listener is not null) return;
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, _requestedPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptLoop = AcceptLoopAsync(_listener, _cts.Token);
    }

    public virtual async Task StopAsync()
    {
        if (_listener is null) return;
        _cts!.Cancel();
        _listener.Stop();
        _listener = null;
        foreach (var client in _clients.Keys) client.Dispose();
        try { await _acceptLoop; } catch { }
        try { await Task.WhenAll(_clients.Values.OfType<Task>()); } catch { }
        _cts.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Serves one connection until it closes or <paramref name="ct"/> fires.</summary>
    protected abstract Task HandleAsync(TcpClient client, string peer, CancellationToken ct);

    protected void Say(string message) => Log?.Invoke(message);

    /// <summary>Writes <paramref name="data"/> to every open connection; returns how many took it.</summary>
    protected async Task<int> BroadcastAsync(byte[] data)
    {
        var sent = 0;
        foreach (var client in _clients.Keys)
        {
            try
            {
                using var timeout = new CancellationTokenSource(1000);
                await client.GetStream().WriteAsync(data, timeout.Token);
                sent++;
            }
            catch { client.Dispose(); } // its handler ends and removes it
        }
        return sent;
    }

    /// <summary>Reads an HTTP request's head; its request line split on spaces, or null when the peer closes first.</summary>
    protected static async Task<string[]?> ReadRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new StringBuilder();
        var buffer = new byte[1024];
        while (!head.ToString().Contains("\r\n\r\n") && head.Length < 16384)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) return null;
            head.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }
        return head.ToString().Split("\r\n")[0].Split(' ');
    }

    /// <summary>Reads and drops whatever the peer sends until it closes.</summary>
    protected static async Task DrainAsync(TcpClient client, CancellationToken ct)
    {
        var buffer = new byte[256];
        var stream = client.GetStream();
        while (await stream.ReadAsync(buffer, ct) > 0) { }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            client.NoDelay = true;
            _clients[client] = null;
            var task = Task.Run(async () =>
            {
                var peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
                try { await HandleAsync(client, peer, ct); }
                catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
                catch (Exception ex) { Say($"{GetType().Name}: {peer}: {ex.GetType().Name}: {ex.Message}"); }
                finally
                {
                    _clients.TryRemove(client, out _);
                    client.Dispose();
                }
            }, CancellationToken.None);
            _clients.TryUpdate(client, task, null); // fails harmlessly if the connection already ended
        }
    }
}
