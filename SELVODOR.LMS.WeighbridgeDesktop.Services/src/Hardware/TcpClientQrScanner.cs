using System.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Sockets;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// QR scanner in TCP client mode: instead of listening, this workstation dials the scanner
/// at <c>IP:Port</c> and reads the code delimited exactly like
/// <see cref="TcpQrScanner"/> / <see cref="SerialScannerBridge"/>, while the scanner
/// keeps its normal Ethernet mode. It redials forever until
/// <see cref="StopAsync"/>. Start it once and leave it; the weighbridge then scans the
/// same way it does in serial mode.
/// </summary>
public sealed class TcpClientQrScanner : IQrScanner, IAsyncDisposable
{
    /// <summary>
    /// Fixed pause between failed or dropped connections, so a scanner that is off or unreachable
    /// is redialled every five seconds instead of in a tight loop.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>Default dial-quiet window — see <see cref="ReadLoopAsync"/>.</summary>
    public const int DefaultConnectQuietMs = 1000;

    private readonly string       _host;
    private readonly int          _port;
    private readonly Encoding     _encoding;
    private readonly string       _delimiter;
    private readonly int          _maxFrameLength;
    private readonly TimeSpan     _frameTimeout;
    private readonly TimeSpan     _connectQuiet;
    private readonly ILogger<TcpClientQrScanner> _logger;

    private CancellationTokenSource? _cts;
    private Task                     _loop = Task.CompletedTask;
    private bool                     _running;
    private bool                     _connected;

    public event EventHandler<string>? CodeScanned;
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<string>? RawReceived;

    public bool IsConnected => _connected;
    public bool IsListening => _running;
    public string Endpoint  => $"{_host}:{_port}";

    public TcpClientQrScanner(
        string host, int port,
        string encoding, string delimiter, int maxFrameLength, int frameTimeoutMs,
        ILogger<TcpClientQrScanner> logger,
        int connectQuietMs = 0)
    {
        // A blank host falls back to loopback and a blank encoding falls back to ASCII, so an
        // unset field still yields a working dialler.
        _host   = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        _port   = port;
        _encoding   = Encoding.GetEncoding(string.IsNullOrWhiteSpace(encoding) ? "ASCII" : encoding);
        _delimiter  = delimiter;
        _maxFrameLength = maxFrameLength;
        // A zero or negative frame timeout becomes 250 ms rather than turning the idle flush off.
        _frameTimeout   = TimeSpan.FromMilliseconds(frameTimeoutMs > 0 ? frameTimeoutMs : 250);
        // Negative values clamp to zero, and zero means nothing is discarded after a connect.
        _connectQuiet   = TimeSpan.FromMilliseconds(Math.Max(0, connectQuietMs));
        _logger         = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second start is ignored, so only one dial loop ever runs per instance.
        if (_running) return Task.CompletedTask;
        _running = true;
        // Linking to the caller's token lets either the caller or StopAsync end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = DialLoopAsync(_cts.Token);
        _logger.LogInformation("TcpClientQrScanner dialling {Endpoint}", Endpoint);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!_running) return;
        _running = false;
        _cts?.Cancel();
        // Waiting for the loop ensures no event fires after StopAsync returns.
        try { await _loop; } catch { /* ended by the cancel above */ }
        // The loop clears the flag itself on exit, but this also covers the case where it never
        // got that far.
        SetConnected(false);
        _logger.LogInformation("TcpClientQrScanner stopped");
    }

    // ---------------------------------------------------------------

    private async Task DialLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(_host, _port, ct);
                _logger.LogInformation(
                    "TcpClientQrScanner connected to {Endpoint}", Endpoint);
                SetConnected(true);
                await ReadLoopAsync(tcp, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Scanner unplugged / wrong IP / not accepting connections yet —
                // all recoverable, and the form shows Disconnected until one works.
                _logger.LogDebug(
                    "TcpClientQrScanner could not reach {Endpoint}: {Message}", Endpoint, ex.Message);
            }

            // This runs after both a read that ended and a failed connect; SetConnected fires only
            // when the state actually changes.
            SetConnected(false);
            if (ct.IsCancellationRequested) break;
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReadLoopAsync(TcpClient tcp, CancellationToken ct)
    {
        // A new parser for each connection keeps a half-received frame from an earlier socket out
        // of the next code.
        var parser = new ScannerFrameParser(_delimiter, _maxFrameLength);
        var stream = tcp.GetStream();
        // The extra 128 bytes let one read take a whole maximum-length frame plus its delimiter
        // and a few more bytes.
        var buffer = new byte[_maxFrameLength + 128];
        // What a scanner emits right after a successful TCP connect is a RE-SEND of
        // whatever it held BEFORE the connect, re-pushed onto the fresh socket: a held
        // burst tail (so stale digits glued onto the next scan), or a held / trigger-tap
        // CR+LF arriving several seconds later as an un-provoked Enter.
        long connectedAt = Stopwatch.GetTimestamp();

        // Read-ahead pattern identical to TcpQrScanner.
        Task<int> pendingRead = null!;

        while (!ct.IsCancellationRequested)
        {
            // A read left over from a timed-out wait is reused, not reissued, so bytes it collects
            // are not lost.
            if (pendingRead is null)
                pendingRead = stream.ReadAsync(buffer.AsMemory(), ct).AsTask();
            // The idle flush applies only without a delimiter; with one, a partial frame waits for
            // its terminator.
            if (!parser.HasDelimiter && parser.HasPending && _frameTimeout > TimeSpan.Zero)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The delay is cancelled in both branches so its timer does not outlive this pass.
                if (await Task.WhenAny(pendingRead, Task.Delay(_frameTimeout, idle.Token))
                    != pendingRead)
                {
                    idle.Cancel();
                    // The bytes went quiet, so the held tail counts as a complete code; the
                    // pending read stays alive for the next pass.
                    EmitFlush(parser);
                    continue;
                }
                idle.Cancel();
            }

            int read = await pendingRead;
            pendingRead = null!;

            // A zero-byte read means the scanner closed its end, so the tail is flushed before
            // redialling.
            if (read == 0)
            {
                // Scanner went away cleanly — flush the tail, then let the dial loop retry.
                EmitFlush(parser);
                break;
            }

            var chunk = _encoding.GetString(buffer, 0, read);
            RawReceived?.Invoke(this, chunk);

            // The stale replay arrives within milliseconds of the socket opening — any
            // user can throw a code before that and would have it discarded as a ghost,
            // so this is off unless the operator has tuned the quiet window for a device
            // that needs it.
            TimeSpan sinceConnect = Stopwatch.GetElapsedTime(connectedAt);
            // With a 1000 ms window, a chunk arriving 300 ms after connect is dropped and one at
            // 1200 ms is parsed. Dropped bytes never reach the parser.
            if (sinceConnect < _connectQuiet)
            {
                _logger.LogWarning(
                    "TcpClientQrScanner: discarded {Bytes} bytes from {Endpoint} received {Elapsed} ms after connecting, taps held from before the connection: '{Data}'",
                    read, Endpoint, (int)sinceConnect.TotalMilliseconds, chunk.Trim());
                continue;
            }

            // A parsed code shows nothing in the log, so a pending fragment never parsed
            // would leave the operator looking at a quiet window: say it here, per chunk.
            bool parsed = false;
            // Feed is enumerated here, and that loop is what drives the parser forward.
            foreach (var frame in parser.Feed(chunk, length => Oversize(length)))
            {
                parsed = true;
                Emit(frame);
            }
            // Warn only when a delimiter is set and this chunk completed nothing, meaning the text
            // is still held.
            if (!parsed && parser.HasPending && parser.HasDelimiter)
                _logger.LogWarning(
                    "TcpClientQrScanner: {Bytes} bytes from {Endpoint} with no '{Delimiter}' yet — holding '{Pending}'. Set Frame Delimiter to what this device sends after a code, or clear it if it sends nothing.",
                    read, Endpoint, parser.DelimiterDisplay, parser.Pending);
        }
    }

    private void EmitFlush(ScannerFrameParser parser)
    {
        var frame = parser.Flush();
        if (frame is not null) Emit(frame);
    }

    private void Emit(string code)
    {
        _logger.LogDebug("TcpClientQrScanner: code scanned from {Endpoint}: {Code}", Endpoint, code);
        CodeScanned?.Invoke(this, code);
    }

    private void Oversize(int length) =>
        _logger.LogWarning(
            "TcpClientQrScanner: frame from {Endpoint} exceeds MaxFrameLength ({Len} > {Max}) — dropped",
            Endpoint, length, _maxFrameLength);

    private void SetConnected(bool value)
    {
        // Repeated calls with the same value raise no event, so handlers see only real
        // transitions.
        if (_connected == value) return;
        _connected = value;
        ConnectionStateChanged?.Invoke(this, value);
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
