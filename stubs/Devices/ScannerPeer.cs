// Part of the device stand-in (stubs/Devices): the QR scanner on TCP, in both of the client's modes.
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>Which side of the TCP link the stand-in scanner takes.</summary>
public enum ScannerRole
{
    /// <summary>The client's ScannerMode "Server": the client listens (TcpQrScanner), the scanner dials it.</summary>
    Dial,
    /// <summary>The client's ScannerMode "Client": the scanner listens, the client dials it (TcpClientQrScanner).</summary>
    Listen,
}

/// <summary>
/// A QR scanner. <see cref="ScanAsync"/> sends "CODE" + <see cref="Delimiter"/> (default CR LF);
/// nothing is ever read from the client. In <see cref="ScannerRole.Dial"/> the scanner keeps one
/// connection to Host:Port open and redials every second while it is down; in
/// <see cref="ScannerRole.Listen"/> it accepts any number of clients and sends to all of them.
/// </summary>
public sealed class ScannerPeer : IAsyncDisposable
{
    private readonly Listener? _listener;
    private CancellationTokenSource? _cts;
    private Task _dialLoop = Task.CompletedTask;
    private volatile TcpClient? _link;
    private Action<string>? _log;

    public ScannerPeer(ScannerRole role, int port = 6000, string host = "127.0.0.1")
    {
        Role = role;
        Host = host;
        Port = port;
        if (role == ScannerRole.Listen) _listener = new Listener(port);
    }

    public ScannerRole Role { get; }
    public string Host { get; }

    /// <summary>The client's port (Dial) or the bound port (Listen; 0 picks a free one).</summary>
    public int Port { get; private set; }

    /// <summary>Sent after each code; "" sends the bare code (the client then frames by pause).</summary>
    public string Delimiter { get; set; } = "\r\n";

    public Encoding Encoding { get; set; } = Encoding.ASCII;

    /// <summary>How long ScanAsync waits for a connection before giving up.</summary>
    public int ConnectWaitMs { get; set; } = 2000;

    public bool IsConnected => Role == ScannerRole.Dial ? _link is not null : _listener!.ClientCount > 0;

    public Action<string>? Log
    {
        get => _log;
        set { _log = value; if (_listener is not null) _listener.Log = value; }
    }

    public void Start()
    {
        if (_listener is not null) { _listener.Start(); Port = _listener.Port; return; }
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        _dialLoop = DialLoopAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        if (_listener is not null) { await _listener.StopAsync(); return; }
        if (_cts is null) return;
        _cts.Cancel();
        _link?.Dispose();
        try { await _dialLoop; } catch { }
        _cts.Dispose();
        _cts = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Sends one code; returns the number of connections it went to (0 = none open).</summary>
    public async Task<int> ScanAsync(string code)
    {
        var data = Encoding.GetBytes(code + Delimiter);
        for (var waited = 0; !IsConnected && waited < ConnectWaitMs; waited += 50) await Task.Delay(50);
        int sent;
        if (_listener is not null) sent = await _listener.SendAsync(data);
        else
        {
            sent = 0;
            var link = _link;
            try
            {
                if (link is not null) { await link.GetStream().WriteAsync(data); sent = 1; }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { link?.Dispose(); }
        }
        Log?.Invoke(sent > 0
            ? $"scanner: sent {code} to {sent} connection(s)"
            : Role == ScannerRole.Dial
                ? $"scanner: not connected to {Host}:{Port} (is the client listening?); {code} not sent"
                : $"scanner: no client connected to 127.0.0.1:{Port}; {code} not sent");
        return sent;
    }

    private async Task DialLoopAsync(CancellationToken ct)
    {
        var failedBefore = false;
        while (!ct.IsCancellationRequested)
        {
            var tcp = new TcpClient { NoDelay = true };
            try
            {
                await tcp.ConnectAsync(Host, Port, ct);
                _link = tcp;
                failedBefore = false;
                Log?.Invoke($"scanner: connected to {Host}:{Port}");
                var buffer = new byte[256];
                while (await tcp.GetStream().ReadAsync(buffer, ct) > 0) { }
                Log?.Invoke($"scanner: {Host}:{Port} closed the connection");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                if (_link == tcp) Log?.Invoke($"scanner: link to {Host}:{Port} lost: {ex.Message}");
                else if (!failedBefore) Log?.Invoke($"scanner: cannot reach {Host}:{Port} ({ex.Message}); retrying every second");
                failedBefore = _link != tcp;
            }
            finally
            {
                _link = null;
                tcp.Dispose();
            }
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private sealed class Listener(int port) : LoopbackTcpServer(port)
    {
        public Task<int> SendAsync(byte[] data) => BroadcastAsync(data);

        protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
        {
            Say($"scanner: {peer} connected");
            try { await DrainAsync(client, ct); }
            finally { Say($"scanner: {peer} disconnected"); }
        }
    }
}
