using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// TCP-socket scale reader.
///
/// Connects to a scale indicator exposed over TCP and reads its continuous output.
/// No request character is sent. Frames are split on CR+LF when present; each frame is
/// decoded by the injected <see cref="IScaleProtocolParser"/>.
///
/// Each <c>WeightChanged</c> event carries the value decoded by the parser.
/// </summary>
/// <remarks>
/// Reconnection logic: after a connection error the reader waits 2 seconds before
/// attempting reconnection, indefinitely; after the remote side closes, it redials at once.
/// </remarks>
public sealed class TcpScaleReader : IScaleReader, IAsyncDisposable
{
    // -------------------------------------------------------------------------
    // Dependencies
    // -------------------------------------------------------------------------

    private readonly string _host;
    private readonly int _port;
    private readonly IScaleProtocolParser _parser;
    private readonly ILogger<TcpScaleReader> _logger;

    /// <summary>
    /// Where readings that run together without a terminator are cut: where a sign follows a
    /// digit, and before each of the parser's frame-start characters.
    /// </summary>
    private readonly Regex _unterminatedSplit;

    // -------------------------------------------------------------------------
    // State
    // -------------------------------------------------------------------------

    /// <summary>Consecutive identical-weight frames required before declaring stability.</summary>
    private const int StableThreshold = 5;

    /// <summary>Size of the socket read buffer.</summary>
    private const int BufferSize = 256;

    private bool _stable;
    private bool _running;
    private bool _connected;
    private decimal _lastWeight;
    private int _stableCount;
    private CancellationTokenSource? _cts;
    private Task _runTask = Task.CompletedTask;

    // -------------------------------------------------------------------------
    // Events
    // -------------------------------------------------------------------------

    /// <inheritdoc/>
    public event EventHandler<decimal>? WeightChanged;

    /// <inheritdoc/>
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<string>? RawLineReceived;

    // -------------------------------------------------------------------------
    // Properties
    // -------------------------------------------------------------------------

    /// <inheritdoc/>
    public bool IsStable => _stable;

    /// <inheritdoc/>
    public bool IsConnected => _connected;

    // -------------------------------------------------------------------------
    // Ctor
    // -------------------------------------------------------------------------

    public TcpScaleReader(string host, int port, IScaleProtocolParser parser, ILogger<TcpScaleReader> logger)
    {
        _host = host;
        _port = port;
        _parser = parser;
        _logger = logger;
        _unterminatedSplit = new Regex(@"(?<=\d)(?=[+-])"
            + string.Concat(parser.FrameStarts.Select(c => $"|(?={Regex.Escape(c.ToString())})")));
    }

    // -------------------------------------------------------------------------
    // Lifecycle
    // -------------------------------------------------------------------------

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken ct = default)
    {
        // A second start is ignored while the loop is running.
        if (_running)
            return Task.CompletedTask;

        _running = true;
        _logger.LogInformation("TcpScaleReader starting — connecting to {Host}:{Port}", _host, _port);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _runTask = RunAsync(_cts.Token);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task StopAsync(CancellationToken ct = default)
    {
        // There is no early return here, so calling it twice just waits on an already finished
        // task.
        _running = false;
        _cts?.Cancel();
        try { await _runTask; }
        catch (OperationCanceledException) { /* expected when Stop is called explicitly */ }
        _logger.LogInformation("TcpScaleReader stopped");
    }

    // -------------------------------------------------------------------------
    // TCP read/reconnect loop
    // -------------------------------------------------------------------------

    /// <summary>
    /// Persistent connect-and-read loop. Reconnects on any error after a 2 second delay.
    /// Incoming TCP chunks are accumulated into a residue buffer and processed once a
    /// complete frame boundary (CR+LF) is detected — this handles TCP stream fragmentation
    /// where a single logical frame may arrive across multiple TCP segments.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        var residue = new StringBuilder();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                _logger.LogDebug("TcpScaleReader connecting to {Host}:{Port}", _host, _port);
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(_host, _port, ct);
                _logger.LogInformation("TcpScaleReader connected to {Host}:{Port}", _host, _port);
                // The flag and event are set directly, without a change check, so a connect always
                // raises true.
                _connected = true;
                ConnectionStateChanged?.Invoke(this, true);

                var stream = tcp.GetStream();
                // Leftover text from the previous connection has already been flushed, so each
                // link starts empty.
                residue.Clear();

                int read;
                while (!ct.IsCancellationRequested)
                {
                    read = await stream.ReadAsync(buffer, ct);
                    if (read == 0)
                    {
                        // Server closed the connection gracefully
                        _logger.LogDebug("TcpScaleReader server closed connection");
                        // A graceful close falls through to the tail flush below and then redials
                        // at once, with no delay.
                        break; // leave the read loop
                    }

                    // The scale link always decodes as ASCII, whatever the scanners are configured
                    // to use.
                    var chunk = Encoding.ASCII.GetString(buffer, 0, read);
                    _logger.LogDebug("TcpScaleReader received {Bytes} bytes: [{Chunk}]", read, chunk.Trim());
                    residue.Append(chunk);

                    ProcessFrames(residue);
                }

                // Flush any content left in the residue when the link closed. A bridge
                // (scale emulator) typically sends the value with no CR+LF terminator and then
                // disconnects, so the generic loop never saw a "line" and omitted the only
                // weight — leaving the indicator on its previous value. Emit it now. Only runs
                // once the connection has actually dropped, so it cannot fire on a continuous stream.
                var tail = residue.ToString().Trim();
                if (tail.Length > 0)
                {
                    _logger.LogDebug("TcpScaleReader flushing residue on disconnect: [{Tail}]", tail);
                    // If the tail does not parse, no weight is emitted; the reset below then
                    // reports 0.
                    TryEmitWeight(tail);
                }
                // After a clean close the loop goes straight back to connect and skips the 2 s
                // wait.
                ResetOnDisconnect();
                continue;
            }
            catch (OperationCanceledException)
            {
                break; // clean exit on cancellation
            }
            catch (Exception ex)
            {
                _logger.LogWarning("TcpScaleReader connection error: {Message} — retrying in 2 s", ex.Message);
            }

            // Reset stability so a stale STABLE doesn't linger during reconnect gap
            ResetOnDisconnect();

            // Flush residue — reused StringBuilder, no need to allocate a new one
            residue.Clear();

            try { await Task.Delay(2_000, ct); }
            catch (OperationCanceledException) { break; }
        }

        // Cleared when the loop ends, so StartAsync can launch a new one.
        _running = false;
    }

    // -------------------------------------------------------------------------
    // Frame processing / residue handling
    // -------------------------------------------------------------------------

    /// <summary>
    /// Extracts complete frames from the residue buffer.
    /// Regular frames are split on CR+LF. Without CR+LF, the buffer is split wherever a
    /// sign follows a digit or a frame-start character opens the next reading, and every piece
    /// but the last is decoded.
    /// </summary>
    private void ProcessFrames(StringBuilder residue)
    {
        var content = residue.ToString();

        // Prefer CR+LF framing when present — it's an explicit frame boundary, so the
        // leading frame is exactly one logical read.
        if (content.IndexOfAny(['\r', '\n']) >= 0)
        {
            // The last piece is everything after the final terminator. It is empty when the chunk
            // ended on one and partial otherwise.
            var lines = content.Split(LineTerminators, StringSplitOptions.None);

            // Keep the incomplete residue for the next TCP chunk.
            residue.Clear();
            // Only the unterminated last piece is kept, so the first terminator seen switches the
            // reader to line framing.
            residue.Append(lines[^1]);

            // Process every complete line chunk.
            for (var i = 0; i < lines.Length - 1; i++)
                TryEmitWeight(lines[i]);
            // Framed mode returns here and never uses the sign-based split below.
            return;
        }

        // No terminator: readings may run together in one chunk, so split between a digit
        // and the sign that starts the next reading, and before a frame-start character.
        var frames = _unterminatedSplit.Split(content.Trim());
        for (var i = 0; i < frames.Length - 1; i++)
            TryEmitWeight(frames[i]);

        // Without a terminator, the last reading may still be incomplete, so it is held for the
        // next read (or emitted by the flush when the link closes).
        residue.Clear();
        residue.Append(frames[^1]);
    }

    // CR+LF framing for regular framed scales, longest terminator first.
    private static readonly string[] LineTerminators = ["\r\n", "\r", "\n"];

    // -------------------------------------------------------------------------
    // Decode + emit
    // -------------------------------------------------------------------------

    /// <summary>
    /// Marks the link down and clears stability and the shown weight.
    /// </summary>
    private void ResetOnDisconnect()
    {
        _connected = false;
        // This always raises a disconnect event, even when the link had never come up.
        ConnectionStateChanged?.Invoke(this, false);
        _stable = false;
        _stableCount = 0;
        _lastWeight = 0;
        // Pushing 0 clears the displayed weight so the last reading is not taken as live.
        WeightChanged?.Invoke(this, 0m);
    }

    /// <summary>
    /// Pulls the weight value from a frame by delegating to the scale's
    /// wire-format parser.
    /// </summary>
    private void TryEmitWeight(string frame)
    {
        // Empty pieces from splitting on terminators are skipped without raising any events.
        if (string.IsNullOrWhiteSpace(frame)) return;
        RawLineReceived?.Invoke(this, frame);
        var parsedWeight = _parser.TryParse(frame);
        _logger.LogDebug("TcpScaleReader parsed [{Frame}] → {Weight}", frame, parsedWeight?.ToString() ?? "null");
        if (parsedWeight is null) return;

        // Stability is updated before WeightChanged fires, so handlers read an IsStable that
        // matches this weight.
        UpdateStability(parsedWeight.Value, _parser.TryParseStability(frame));
        WeightChanged?.Invoke(this, parsedWeight.Value);
    }

    // -------------------------------------------------------------------------
    // Stability tracking
    // -------------------------------------------------------------------------

    private void UpdateStability(decimal weight, bool? reportedByIndicator)
    {
        // A weight of 0 after a reset counts as a repeat, so a steady zero reading builds up the
        // count.
        if (weight == _lastWeight)
        {
            // The count keeps rising past the threshold; only a change of weight resets it.
            _stableCount++;
        }
        else
        {
            _stableCount = 0;
            _lastWeight = weight;
        }

        // Protocols like continuous Toledo framing expose an explicit stable/unstable flag.
        // Prefer that hardware signal and keep frame-counting only as a fallback.
        _stable = reportedByIndicator ?? _stableCount >= StableThreshold;
    }

    // -------------------------------------------------------------------------
    // IAsyncDisposable
    // -------------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Stop runs first so the loop has finished with the token before it is disposed.
        await StopAsync();
        _cts?.Dispose();
    }
}
