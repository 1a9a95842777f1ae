using System.Diagnostics;
using System.Net.Sockets;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Drives a boom barrier over its TCP control port with raw ASCII commands.
///
/// Two modes (BridgeConfig.GateCommandMode):
/// <list type="bullet">
/// <item>
/// <term>ConnectPerCommand</term>
/// <description>One command is one complete TCP exchange — no identification,
/// no handshake, just the bytes. After sending, the socket is shut down and
/// dropped; no reply is read.</description>
/// </item>
/// <item>
/// <term>PersistentWithAck</term>
/// <description>One resident connection, with each command confirmed by a
/// reply line from the controller within GateAckTimeoutMs.</description>
/// </item>
/// </list>
/// In the persistent mode a command that receives no confirmation is reported
/// as a failure rather than faking success, so a silent barrier never yields a
/// success.
///
/// Each instance holds its own host, port and command set, so instances never
/// share a connection.
/// </summary>
public sealed partial class TcpBarrierGate : IBarrierGate, IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly int _connectTimeoutMs;
    private readonly int _ackTimeoutMs;
    private readonly GateCommandMode _mode;
    private readonly byte[] _openCmd;
    private readonly byte[] _closeCmd;
    private readonly int _openDelayMs;
    private readonly int _autoCloseMs;

    // "line=30001 name='...' area=UNLOAD mode=..." — the bridge identity on every
    // log entry, so the journal shows which lane fired.
    private readonly string _who;

    private readonly SemaphoreSlim _cmdLock = new(1, 1);
    private readonly ILogger<TcpBarrierGate> _logger;

    // The deferred auto-close is cancelled here when a fresh open or a manual
    // close supersedes it, so at most one close is ever pending.
    private CancellationTokenSource? _autoCloseCts;

    private bool _running;
    private volatile bool _connected;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task _connectTask = Task.CompletedTask;

    // The command currently awaiting its reply. SendCommandAsync waits on
    // this; ReceiveLoopAsync delivers each received line to it. Replies are matched
    // to commands in send order — safe because _cmdLock serialises commands, so
    // at most one reply can be outstanding at a time.
    private TaskCompletionSource<string?>? _pendingAck;

    public GateStatus Status { get; private set; } = GateStatus.Closed;
    public bool IsConnected => _connected;

    public event EventHandler<GateStatus>? StatusChanged;
    public event EventHandler<bool>? ConnectionStateChanged;

    public TcpBarrierGate(BridgeConfig config, ILogger<TcpBarrierGate> logger)
    {
        _host = config.GateTcpHost;
        _port = config.GateTcpPort;
        _connectTimeoutMs = config.GateConnectTimeoutMs;
        _ackTimeoutMs = config.GateAckTimeoutMs;
        _mode = config.GateCommandMode;
        // Config stores CR and LF as the two-character escapes "\r" and "\n". They are turned into
        // real control bytes here. For example, "OPEN\r\n" as typed in config becomes 6 bytes on
        // the wire.
        _openCmd = System.Text.Encoding.ASCII.GetBytes(config.GateOpenCommand.Replace("\\r", "\r").Replace("\\n", "\n"));
        _closeCmd = System.Text.Encoding.ASCII.GetBytes(config.GateCloseCommand.Replace("\\r", "\r").Replace("\\n", "\n"));
        // Negative values are clamped to 0, which disables the feature. For example, 5 seconds
        // becomes 5000 ms.
        _openDelayMs = Math.Max(0, config.GateOpenDelaySeconds) * 1000;
        _autoCloseMs = Math.Max(0, config.GateAutoCloseSeconds) * 1000;

        // Uses LineNo when it has text. Otherwise the identity falls back to BridgeId.
        _who = $"line={(string.IsNullOrWhiteSpace(config.LineNo) ? config.BridgeId.ToString() : config.LineNo)} " +
               $"name='{config.BridgeName}' area={config.GateArea} mode={config.GateCommandMode}";

        _logger = logger;
    }

    /// <summary>
    /// The command as it goes on the wire, with CR and LF made visible for the
    /// log — a missing "\r\n" shows up as a missing escape rather than as silence.
    /// </summary>
    private static string Printable(byte[] cmd) =>
        System.Text.Encoding.ASCII.GetString(cmd)
             .Replace("\r", "\\r")
             .Replace("\n", "\\n");

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_running) return Task.CompletedTask;

        _running = true;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        if (_mode == GateCommandMode.ConnectPerCommand)
        {
            // Nothing resident to keep up: a one-time reachability probe is all
            // the connection management this mode has. Each command connects,
            // sends, and closes — SendPerConnectionAsync drives that.
            _connectTask = ProbeAsync(_cts.Token);
        }
        else
        {
            _connectTask = ConnectLoopAsync(_cts.Token);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// PersistentWithAck: keeps one connection open, reads its replies, and reconnects after a
    /// pause whenever the controller drops it, until the gate is stopped.
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var tcp = new TcpClient();
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(_connectTimeoutMs);
                    await tcp.ConnectAsync(_host, _port, timeout.Token);
                }
                _tcp = tcp;
                _stream = tcp.GetStream();
                SetConnected(true);
                _logger.LogInformation("TcpBarrierGate [{Gate}]: connected to {Host}:{Port}", _who, _host, _port);
                await ReceiveLoopAsync(_stream, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "TcpBarrierGate [{Gate}]: cannot connect to {Host}:{Port} — {Type}: {Message}",
                    _who, _host, _port, ex.GetType().Name, ex.Message);
            }
            catch (OperationCanceledException) { }
            finally
            {
                _stream = null;
                tcp.Dispose();
                SetConnected(false);
            }

            try { await Task.Delay(ReconnectDelayMs, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private const int ReconnectDelayMs = 2000;

    /// <summary>
    /// One-shot connect attempt so the status surface reflects reality at startup
    /// instead of an optimistic "connected" until the first command fails.
    /// </summary>
    private async Task ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_connectTimeoutMs);
            await tcp.ConnectAsync(_host, _port, timeout.Token);
            SetConnected(true);
            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: {Host}:{Port} reachable at startup",
                _who, _host, _port);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "TcpBarrierGate [{Gate}]: {Host}:{Port} not reachable at startup — {Type}: {Message}",
                _who, _host, _port, ex.GetType().Name, ex.Message);
            SetConnected(false);
        }
    }

    /// <summary>
    /// ConnectPerCommand transaction: connect, send, shut down — sending ONLY the
    /// command bytes. No identification, no handshake, no keep-alive, and no
    /// reply is read.
    /// </summary>
    private async Task<bool> SendPerConnectionAsync(
        string verb, byte[] cmd,
        GateStatus transitioning, GateStatus success, CancellationToken ct)
    {
        // The lock is held per connection too. A manual open, a manual close and a timed
        // auto-close therefore never reach the controller as overlapping TCP exchanges.
        await _cmdLock.WaitAsync(ct);
        var elapsed = Stopwatch.StartNew();
        try
        {
            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: sending {Verb} to {Host}:{Port}, command {Command}",
                _who, verb, _host, _port, Printable(cmd));
            SetStatus(transitioning);

            using var tcp = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This timeout covers only the connect. The write and flush use the caller's token
            // alone.
            timeout.CancelAfter(_connectTimeoutMs);
            await tcp.ConnectAsync(_host, _port, timeout.Token);
            var stream = tcp.GetStream();
            await stream.WriteAsync(cmd, ct);
            await stream.FlushAsync(ct);

            // End the transaction once the write is flushed; nothing is read back.
            tcp.Client.Shutdown(SocketShutdown.Both);

            SetConnected(true);
            SetStatus(success);
            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: {Verb} sent to {Host}:{Port} in {Elapsed} ms, no reply expected",
                _who, verb, _host, _port, elapsed.ElapsedMilliseconds);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "TcpBarrierGate [{Gate}]: {Verb} to {Host}:{Port} failed after {Elapsed} ms — {Type}: {Message}",
                _who, verb, _host, _port, elapsed.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            // In this mode the connection state reflects only the most recent transaction. One
            // failed exchange marks the gate disconnected, and the next success marks it connected
            // again.
            SetConnected(false);
            SetStatus(GateStatus.Error);
            return false;
        }
        finally
        {
            _cmdLock.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (!_running) return;

        _running = false;
        _cts?.Cancel();
        // Closing the client unblocks any pending read or connect that does not observe the token
        // promptly. The awaited connect task can then finish.
        _tcp?.Close();

        // Shutdown swallows any fault from the connect task. Stopping must complete regardless of
        // how the connection ended.
        try { await _connectTask; } catch { }

        SetConnected(false);
        _logger.LogInformation("TcpBarrierGate [{Gate}]: stopped", _who);
    }

    /// <summary>
    /// Reads lines off the barrier. <c>NetworkStream.ReadAsync</c> returns
    /// whatever has arrived rather than a whole line, so bytes are accumulated
    /// until a LF arrives (CR is dropped), then handed to
    /// <see cref="DeliverLine"/>.
    /// </summary>
    private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[256];
        var line = new System.Text.StringBuilder();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, ct);
                // A zero-byte read means the controller closed its end.
                if (read == 0) break;

                for (var i = 0; i < read; i++)
                {
                    // Each byte is cast straight to a char, so only ASCII replies decode
                    // correctly. A line that is never ended by LF stays in the builder and is
                    // never delivered.
                    var c = (char)buffer[i];
                    if (c == '\n')
                    {
                        DeliverLine(line.ToString());
                        line.Clear();
                    }
                    else if (c != '\r')
                    {
                        line.Append(c);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "TcpBarrierGate [{Gate}]: connection to {Host}:{Port} lost — {Type}: {Message}",
                _who, _host, _port, ex.GetType().Name, ex.Message);
        }

        // Fail the command awaiting a reply now rather than letting it sit out
        // its timeout.
        Interlocked.Exchange(ref _pendingAck, null)?.TrySetResult(null);

        SetConnected(false);
    }

    private void DeliverLine(string value)
    {
        var waiter = Interlocked.Exchange(ref _pendingAck, null);
        if (waiter is not null)
        {
            waiter.TrySetResult(value);
            return;
        }

        // A line with nothing waiting for it is logged and dropped — a command's
        // outcome is confirmed by its own reply.
        if (!string.IsNullOrWhiteSpace(value))
        {
            _logger.LogDebug(
                "TcpBarrierGate [{Gate}]: unsolicited line ignored: {Line}", _who, value);
        }
    }

    public Task<bool> OpenAsync(CancellationToken ct = default) =>
        SendCommandAsync("OPEN", _openCmd, GateStatus.Opening, GateStatus.Open, ct);

    public Task<bool> CloseAsync(CancellationToken ct = default)
    {
        // A manual close supersedes any pending timed close.
        CancelPendingAutoClose();
        return SendCommandAsync("CLOSE", _closeCmd, GateStatus.Closing, GateStatus.Closed, ct);
    }

    /// <summary>
    /// Open the barrier and, when <see cref="BridgeConfig.GateAutoCloseSeconds"/>
    /// is set, schedule the close. A non-zero GateOpenDelaySeconds holds the open
    /// back by that long. The close is scheduled only if the open succeeds; a
    /// failed open is never followed by a blind close.
    /// </summary>
    public async Task<bool> OpenWithAutoCloseAsync(CancellationToken ct = default)
    {
        if (_openDelayMs > 0)
        {
            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: holding {Delay} ms before OPEN",
                _who, _openDelayMs);
            try
            {
                // The hold happens outside _cmdLock, so other commands can still run while the
                // open waits. Cancellation during the hold returns false without sending anything.
                await Task.Delay(_openDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning(
                    "TcpBarrierGate [{Gate}]: OPEN cancelled during the {Delay} ms hold",
                    _who, _openDelayMs);
                return false;
            }
        }

        var ok = await OpenAsync(ct);

        // The log and the scheduling below both depend on the open succeeding. A failed open
        // therefore leaves no close pending from this call, though a close scheduled earlier is
        // left untouched.
        if (ok && _autoCloseMs > 0)
        {
            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: auto-close scheduled in {Hold} ms",
                _who, _autoCloseMs);
        }

        if (!ok || _autoCloseMs <= 0)
        {
            return ok;
        }

        ScheduleAutoClose();
        return true;
    }

    private void ScheduleAutoClose()
    {
        var scheduleCts = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _autoCloseCts, scheduleCts);
        // At most one close is ever pending. The previous schedule is cancelled and disposed after
        // the swap, so its task exits through OperationCanceledException.
        previous?.Cancel();
        previous?.Dispose();

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelled by a superseding open or a manual close — and then
                // nothing is closed here.
                await Task.Delay(_autoCloseMs, scheduleCts.Token);
                // Guards against a close firing after it has been superseded. If the delay
                // completed before a newer schedule swapped the source and cancelled this one,
                // this task no longer owns the pending close and must not close the barrier.
                if (!ReferenceEquals(Volatile.Read(ref _autoCloseCts), scheduleCts))
                {
                    return;
                }
                _logger.LogInformation(
                    "TcpBarrierGate [{Gate}]: auto-closing after {Hold} ms",
                    _who, _autoCloseMs);
                // Passes CancellationToken.None on purpose. The caller's token belongs to the open
                // that finished long ago, and cancelling it must not abort the timed close.
                await SendCommandAsync("CLOSE", _closeCmd, GateStatus.Closing, GateStatus.Closed, CancellationToken.None);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "TcpBarrierGate [{Gate}]: auto-close failed — {Type}: {Message}",
                    _who, ex.GetType().Name, ex.Message);
            }
        });
    }

    private void CancelPendingAutoClose()
    {
        var pending = Interlocked.Exchange(ref _autoCloseCts, null);
        pending?.Cancel();
        pending?.Dispose();
    }

    private async Task<bool> SendCommandAsync(
        string verb, byte[] cmd, GateStatus transitioning, GateStatus success, CancellationToken ct)
    {
        if (_mode == GateCommandMode.ConnectPerCommand)
        {
            return await SendPerConnectionAsync(verb, cmd, transitioning, success, ct);
        }

        var sw = Stopwatch.StartNew();

        // This is a quick check before taking the lock, so a disconnected gate fails fast without
        // queueing behind another command. It is checked again under the lock because the
        // connection can drop while waiting.
        if (!_connected)
        {
            _logger.LogWarning(
                "TcpBarrierGate [{Gate}]: cannot send {Verb} — not connected to {Host}:{Port}",
                _who, verb, _host, _port);
            return false;
        }

        await _cmdLock.WaitAsync(ct);
        try
        {
            var stream = _stream;
            // The stream is read once into a local. If a reconnect replaces _stream, this command
            // still writes and waits on one consistent connection.
            if (stream is null || !_connected)
            {
                _logger.LogWarning(
                    "TcpBarrierGate [{Gate}]: cannot send {Verb} — not connected to {Host}:{Port}",
                    _who, verb, _host, _port);
                return false;
            }

            // Register the waiter BEFORE the write that solicits the reply, so a
            // fast reply cannot arrive with nothing waiting for it.
            var ackWaiter = new TaskCompletionSource<string?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is created with RunContinuationsAsynchronously, so completing it from
            // ReceiveLoopAsync does not run this command's continuation inline on the receive
            // loop. The loop keeps reading while the command finishes.
            Interlocked.Exchange(ref _pendingAck, ackWaiter);

            _logger.LogInformation(
                "TcpBarrierGate [{Gate}]: sending {Verb} to {Host}:{Port}, command {Command}",
                _who, verb, _host, _port, Printable(cmd));
            SetStatus(transitioning);
            await stream.WriteAsync(cmd, ct);
            await stream.FlushAsync(ct);

            // The controller confirms each command with a reply line. _cmdLock
            // above serialises commands — only one is ever outstanding, so the
            // first line received after the send is the answer to it. Controllers
            // that push unsolicited status lines would break this matching.
            var ack = await WaitForAckAsync(ackWaiter, ct);
            if (ack is null)
            {
                _logger.LogWarning(
                    "TcpBarrierGate [{Gate}]: {Verb} got no ACK from {Host}:{Port} within {Timeout} ms",
                    _who, verb, _host, _port, _ackTimeoutMs);
                SetStatus(GateStatus.Error);
                return false;
            }

            // A reply starting with OK or ACK confirms the command. A line that is
            // neither is logged and treated as a refusal rather than success.
            if (ack.StartsWith("OK", StringComparison.OrdinalIgnoreCase) ||
                ack.StartsWith("ACK", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(success);
                _logger.LogInformation(
                    "TcpBarrierGate [{Gate}]: {Verb} acknowledged by {Host}:{Port} in {Elapsed} ms, reply {Ack}",
                    _who, verb, _host, _port, sw.ElapsedMilliseconds, ack);
                return true;
            }

            _logger.LogWarning(
                "TcpBarrierGate [{Gate}]: {Verb} got unexpected reply from {Host}:{Port}: {Ack}",
                _who, verb, _host, _port, ack);
            SetStatus(GateStatus.Error);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                "TcpBarrierGate [{Gate}]: {Verb} to {Host}:{Port} failed after {Elapsed} ms — {Type}: {Message}",
                _who, verb, _host, _port, sw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
            SetStatus(GateStatus.Error);
            return false;
        }
        finally
        {
            // Clears whichever waiter is still registered, whether or not it is this command's
            // own. A reply that arrives after this point finds nothing waiting and is logged as
            // unsolicited instead of completing a stale waiter.
            Interlocked.CompareExchange(ref _pendingAck, null, _pendingAck);
            _cmdLock.Release();
        }
    }

    /// <summary>
    /// Wait for the reply to the command just sent.
    ///
    /// GateAckTimeoutMs covers this whole wait. A timeout or an empty reply
    /// yields null.
    /// </summary>
    private async Task<string?> WaitForAckAsync(
        TaskCompletionSource<string?> waiter, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_ackTimeoutMs);

        // An infinite delay on the linked source ends either when GateAckTimeoutMs elapses or when
        // the caller cancels. In both cases the ack loses the race and the result is null rather
        // than an exception.
        var timeoutTask = Task.Delay(Timeout.Infinite, timeoutCts.Token);
        var winner = await Task.WhenAny(waiter.Task, timeoutTask);
        if (winner != waiter.Task)
        {
            return null;
        }

        var ack = await waiter.Task;
        // An empty line counts as no reply, not as a refusal. For example, a bare "\r\n" from the
        // controller fails the command the same way a timeout does.
        return string.IsNullOrEmpty(ack) ? null : ack;
    }

    private void SetConnected(bool value)
    {
        // Events are raised only on a real change. Repeated successes or failures therefore do not
        // flood subscribers.
        if (_connected == value) return;
        _connected = value;
        ConnectionStateChanged?.Invoke(this, value);
    }

    private void SetStatus(GateStatus value)
    {
        // The status repeats when the same command is sent twice. In that case only the first
        // transition raises StatusChanged.
        if (Status == value) return;
        Status = value;
        StatusChanged?.Invoke(this, value);
    }

    public async ValueTask DisposeAsync()
    {
        // Stop runs before the disposals, so nothing still running uses the token source or the
        // lock after they are released.
        await StopAsync();
        _cts?.Dispose();
        _cmdLock.Dispose();
    }
}
