using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// QR-scanner reader.
///
/// The inverse of <see cref="TcpScaleReader"/>: the WORKSTATION is the TCP server, and the
/// scanner connects to it and pushes each decoded code on its own.
/// </summary>
/// <remarks>
/// A scanner may end each code with a delimiter, or transmit on a raw burst gap with no
/// terminator at all. The frame timeout is what makes that case deliver a code at all rather
/// than leaving it parked in the residue buffer: when bytes stop arriving, the pending frame is
/// emitted on timeout. No ACK is sent, exactly as <see cref="TcpScaleReader"/> takes no
/// command path: the scanner is parsed, never driven.
/// </remarks>
public sealed class TcpQrScanner : IQrScanner, IAsyncDisposable
{
    private readonly IPAddress       _bindIp;
    private readonly int             _port;
    private readonly Encoding        _encoding;
    private readonly string          _delimiter;
    private readonly int             _maxFrameLength;
    private readonly TimeSpan        _frameTimeout;
    private readonly ILogger<TcpQrScanner> _logger;

    private TcpListener?             _listener;
    private CancellationTokenSource? _cts;
    private Task                     _acceptTask = Task.CompletedTask;
    private bool                     _running;
    private bool                     _connected;

    public event EventHandler<string>? CodeScanned;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<string>? RawReceived;

    public bool IsConnected => _connected;
    public bool IsListening => _running;
    public string Endpoint  => $"{_bindIp}:{_port}";

    public TcpQrScanner(
        string bindIp,
        int    port,
        string encoding,
        string delimiter,
        int    maxFrameLength,
        int    frameTimeoutMs,
        ILogger<TcpQrScanner> logger)
    {
        // An unparsable bind address falls back to all interfaces instead of failing.
        _bindIp = IPAddress.TryParse(bindIp, out var ip) ? ip : IPAddress.Any;
        _port = port;
        _encoding = Encoding.GetEncoding(encoding);
        // Settings store CR and LF as the two-character escapes, so they are turned into real
        // control characters here.
        _delimiter = delimiter.Replace("\\r", "\r").Replace("\\n", "\n");
        _maxFrameLength = maxFrameLength;
        // A zero or negative frame timeout becomes 250 ms.
        _frameTimeout = TimeSpan.FromMilliseconds(frameTimeoutMs > 0 ? frameTimeoutMs : 250);
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_running) return Task.CompletedTask;

        // Bind on the CALLER's task, not the background loop, so an unusable listener
        // (address not on this PC, port taken or blocked) surfaces at save time in the
        // settings form instead of as a silent log line at first scan.
        var listener = new TcpListener(_bindIp, _port);
        try
        {
            // Starting the listener here means a bind failure throws to the caller rather than
            // inside the background loop.
            listener.Start();
        }
        catch (SocketException ex)
        {
            // The socket error is wrapped with a message that names what the operator should
            // change.
            throw new InvalidOperationException(
                $"QR scanner could not listen on {_bindIp}:{_port} ({ex.SocketErrorCode}). " +
                "Scanner Bind IP must be an address of this PC (0.0.0.0 accepts any), and the port must be free.",
                ex);
        }

        // The running flag and listener are set only after a successful bind, so a failed start
        // can be retried.
        _running = true;
        _listener = listener;
        _logger.LogInformation("TcpQrScanner listening on {Ip}:{Port}", _bindIp, _port);

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _acceptTask = AcceptLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!_running) return;

        _running = false;
        _cts?.Cancel();
        // Stopping the listener also aborts a pending accept, along with the cancel above.
        _listener?.Stop();

        try { await _acceptTask; }
        catch { /* intentional: the accept loop ends by cancellation or the listener stopping */ }

        SetConnected(false);
        _logger.LogInformation("TcpQrScanner stopped");
    }

    // ---------------------------------------------------------------

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(ct);
                var remote = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
                _logger.LogInformation("TcpQrScanner: scanner client connected from {Remote}", remote);
                SetConnected(true);
                // Fire-and-forget: the loop goes straight back to accepting.
                // HandleClientAsync closes `client` when the connection ends.
                _ = HandleClientAsync(client, remote, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (_running)
            {
                // Accept errors are logged only while running; after Stop they are expected and go
                // unlogged.
                _logger.LogWarning("TcpQrScanner accept error: {Message}", ex.Message);
            }
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, string remote, CancellationToken ct)
    {
        // The connection is disposed however the handler exits.
        using var _ = tcp;
        var stream = tcp.GetStream();
        // One parser per client keeps fragments from different scanners apart.
        var buf    = new byte[_maxFrameLength + 128];
        var parser = new ScannerFrameParser(_delimiter, _maxFrameLength);

        try
        {
            // A scanner typically pushes the code and goes quiet — so a read with nothing
            // yet parsed only waits for a BOUNDED window; if no delimiter and no further
            // bytes arrive, the tail flushes. The read is kept alive across that window
            // (read-ahead) rather than abandoned and reissued.
            Task<int>? pendingRead = null;

            while (!ct.IsCancellationRequested)
            {
                pendingRead ??= stream.ReadAsync(buf.AsMemory(), ct).AsTask();

                // The bounded wait is armed only with no delimiter and text already held;
                // otherwise the read waits as long as it needs to.
                if (!parser.HasDelimiter && parser.HasPending && _frameTimeout > TimeSpan.Zero)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var gap = Task.Delay(_frameTimeout, idle.Token);
                    if (await Task.WhenAny(pendingRead, gap) != pendingRead)
                    {
                        idle.Cancel();
                        // No bytes arrived inside the window, so the held text is sent as a code;
                        // the outstanding read is kept.
                        EmitFlush(parser, remote);
                        continue;
                    }
                    idle.Cancel();
                }

                int read = await pendingRead;
                pendingRead = null;
                // A zero-byte read is a graceful close.
                if (read == 0)
                {
                    // Graceful disconnect: flush so the tail isn't left waiting forever.
                    EmitFlush(parser, remote);
                    break;
                }

                ProcessFrames(parser, _encoding.GetString(buf, 0, read), remote);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogDebug("TcpQrScanner client {Remote} disconnected: {Message}", remote, ex.Message);
        }

        _logger.LogInformation("TcpQrScanner: scanner client disconnected: {Remote}", remote);
        // Any client that drops clears the shared flag, even if another scanner is still
        // connected.
        SetConnected(false);
    }

    private void ProcessFrames(ScannerFrameParser parser, string chunk, string remote)
    {
        RawReceived?.Invoke(this, chunk);

        // Feed() returns a lazy enumerable, so it must be ENUMERATED for the parser to
        // advance. `parsed` records whether any frame came out.
        bool parsed = false;
        foreach (var frame in parser.Feed(chunk, length => Oversize(remote, length)))
        {
            parsed = true;
            Emit(frame, remote);
        }

        // A delimiter is configured and this chunk carried no complete frame of it, so
        // the text above is still in the residue buffer. Say so — a parsed frame shows
        // nothing in the log, so without this a fragment that never parses leaves the
        // operator looking at a quiet window with no way to tell the scanner is even talking.
        if (!parsed && parser.HasPending && parser.HasDelimiter)
            _logger.LogWarning(
                "TcpQrScanner: data from {Remote} with no '{Delimiter}' yet — holding '{Pending}'. Set Frame Delimiter to what this device sends after a code, or clear it if it sends nothing.",
                remote, parser.DelimiterDisplay, parser.Pending);
    }

    private void EmitFlush(ScannerFrameParser parser, string remote)
    {
        var frame = parser.Flush();
        if (frame is not null) Emit(frame, remote);
    }

    private void Emit(string frame, string remote)
    {
        _logger.LogDebug("TcpQrScanner: code scanned from {Remote}: {Code}", remote, frame);
        CodeScanned?.Invoke(this, frame);
    }

    private void Oversize(string remote, int length) =>
        _logger.LogWarning("TcpQrScanner: frame from {Remote} exceeds MaxFrameLength ({Len} > {Max}) — dropped", remote, length, _maxFrameLength);

    private void SetConnected(bool value)
    {
        if (_connected == value) return;
        _connected = value;
        ConnectionStateChanged?.Invoke(this, value);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // The token source is disposed only after the accept loop has finished with it.
        _cts?.Dispose();
    }
}
