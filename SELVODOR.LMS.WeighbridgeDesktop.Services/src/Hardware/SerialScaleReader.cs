/*
 * Keeps a serial scale connection alive and turns raw text chunks from it into weight and
 * stability events. StartAsync launches a background loop that, on each pass, closes a port
 * flagged as faulted and tries to open one whenever none is open. Port events feed chunks into a
 * frame assembler, and every complete frame is parsed, run through the stability rule and
 * published. A one-shot idle timer flushes a partial frame once data stops arriving. StopAsync
 * cancels the loop, waits for it, then closes the port, which also zeroes the published weight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware
{
    /// <summary>
    /// Reads live weight from an indicator over a COM port, supervised for the whole time the
    /// app runs. The scale counts as connected while the port is open, and drops again the
    /// moment the port faults.
    /// 
    /// While the port is open the supervisor does nothing. It checks back quietly every
    /// <see cref="RetryInterval"/> only while the port is down, so weighing resumes the moment
    /// there is anything to talk to.
    /// </summary>
    public sealed class SerialScaleReader : IScaleReader, IDisposable
    {
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);

        private readonly string _comPort;
        private readonly int _idleFlushMs;
        private readonly IScaleProtocolParser _parser;
        private readonly ILogger<SerialScaleReader> _logger;
        private readonly ScaleFrameAssembler _frames;
        /// <summary>
        /// Called once per open attempt, so every retry gets a fresh port object. It defaults to a
        /// SerialScalePort built from the config.
        /// </summary>
        private readonly Func<IScalePort> _portFactory;

        private IScalePort? _port;
        private Timer? _idleFlush;

        public event EventHandler<decimal>? WeightChanged;
        public event EventHandler<bool>? ConnectionStateChanged;

        // The indicator's own stability flag wins; without it, repeated equal reads settle the scale
        private bool _stable;
        /// <summary>
        /// Holds the previous reading so the next one can be compared with it for the fallback
        /// stability count.
        /// </summary>
        private decimal _lastWeight;
        /// <summary>
        /// Counts consecutive readings equal to _lastWeight. With a threshold of 5, a change to
        /// 12.5 followed by five more 12.5 readings makes the scale stable.
        /// </summary>
        private int _stableCount;
        private const int StableThreshold = 5;

        private bool _running;
        private volatile bool _connected;
        /// <summary>
        /// Set by the port's Faulted handler and consumed by the supervisor loop, so the close
        /// itself happens inside the loop rather than inside the event handler.
        /// </summary>
        private volatile bool _faulted;
        /// <summary>
        /// Lets each distinct open failure be logged once instead of on every retry.
        /// </summary>
        private string? _lastOpenError;
        private CancellationTokenSource? _cts;
        private Task _supervisor = Task.CompletedTask;

        public bool IsStable => _stable;

        public bool IsConnected => _connected;

        public SerialScaleReader(BridgeConfig config, IScaleProtocolParser parser, ILogger<SerialScaleReader> logger, Func<IScalePort>? portFactory = null)
        {
            _comPort = config.ScaleComPort;
            // A zero or negative interval in the config falls back to 200 ms.
            _idleFlushMs = config.ScaleReadIntervalMs > 0 ? config.ScaleReadIntervalMs : 200;
            _parser = parser;
            _frames = new ScaleFrameAssembler(parser.FrameStarts);
            _logger = logger;
            _portFactory = portFactory ?? (() => new SerialScalePort(config));
        }

        public Task StartAsync(CancellationToken ct = default)
        {
            // A repeat call while already running does nothing.
            if (_running)
                return Task.CompletedTask;

            _running = true;
            _logger.LogInformation("SerialScaleReader opening {ComPort}", _comPort);

            // Linked, so either the caller's token or StopAsync can end the loop.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The loop is not awaited here. The task is kept so StopAsync can wait for it to
            // finish.
            _supervisor = SuperviseAsync(_cts.Token);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            _running = false;
            _cts?.Cancel();

            try
            {
                // Waiting for the loop first means no TryOpen can run during the ClosePort below.
                await _supervisor;
            }
            catch (OperationCanceledException)
            {
                // expected
            }

            _idleFlush?.Dispose();
            // Cleared so the ??= in the next TryOpen creates a new timer after a restart.
            _idleFlush = null;

            ClosePort();

            _logger.LogInformation("SerialScaleReader closed {ComPort}", _comPort);
        }

        private async Task SuperviseAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A faulted port is closed first, so the open check below reopens it in the same
                // pass.
                if (_faulted)
                {
                    _faulted = false;
                    ClosePort();
                }

                if (_port == null || !_port.IsOpen)
                {
                    TryOpen();
                }

                try
                {
                    await Task.Delay(RetryInterval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void TryOpen()
        {
            // A failed attempt never becomes _port, because assignment happens only after Open
            // succeeds.
            IScalePort? candidate = null;
            try
            {
                candidate = _portFactory();
                // Handlers are attached before Open, which is why the failure path has to detach
                // them again.
                candidate.DataReceived += OnDataReceived;
                candidate.Faulted += OnFaulted;
                candidate.Open();
                _port = candidate;

                // Created once and left disarmed. OnDataReceived arms it.
                _idleFlush ??= new Timer(_ => FlushIdleBuffer(), null, Timeout.Infinite, Timeout.Infinite);

                _lastOpenError = null;
                SetConnected(true);
                _logger.LogInformation("SerialScaleReader connected on {ComPort}", _comPort);
            }
            catch (Exception ex)
            {
                // Candidate is null only when the factory itself threw.
                if (candidate != null)
                {
                    candidate.DataReceived -= OnDataReceived;
                    candidate.Faulted -= OnFaulted;
                    candidate.Dispose();
                }

                _port = null;
                SetConnected(false);

                // The same message repeating every 2 s is logged once. A successful open clears
                // it, so the next failure logs again.
                if (_lastOpenError != ex.Message)
                {
                    _lastOpenError = ex.Message;
                    _logger.LogError(ex,
                        "SerialScaleReader cannot open {ComPort}: {Message} - retrying every {Seconds:N0} s",
                        _comPort, ex.Message, RetryInterval.TotalSeconds);
                }
            }
        }

        private void ClosePort()
        {
            // _port is detached before closing, so the field never refers to a port that is being
            // shut down.
            var port = _port;
            _port = null;

            if (port != null)
            {
                port.DataReceived -= OnDataReceived;
                port.Faulted -= OnFaulted;
                // A failing Close is logged at debug level only, and the port is still disposed.
                try
                {
                    port.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("SerialScaleReader close failed on {ComPort}: {Message}", _comPort, ex.Message);
                }
                port.Dispose();
            }

            // Runs even when there was no port, so each call raises a zero-weight event.
            ResetOnDisconnect();
            SetConnected(false);
        }

        private void SetConnected(bool connected)
        {
            // Only real transitions raise the event. For example, repeated failed opens report
            // false just once.
            if (_connected == connected)
                return;

            _connected = connected;
            ConnectionStateChanged?.Invoke(this, connected);
        }

        private void OnDataReceived(object? sender, string chunk)
        {
            // One chunk can complete zero, one or several frames, and each of them is parsed in
            // order.
            foreach (var frame in _frames.Append(chunk))
                TryEmitWeight(frame);

            // Restarts the one-shot countdown on every chunk, so the flush fires only after
            // _idleFlushMs of silence, 200 ms by default.
            _idleFlush?.Change(_idleFlushMs, Timeout.Infinite);
        }

        private void OnFaulted(object? sender, string reason)
        {
            _logger.LogWarning("SerialScaleReader lost {ComPort}: {Reason}", _comPort, reason);
            _faulted = true;
        }

        private void FlushIdleBuffer()
        {
            // Yields any pending partial frame, or null when nothing is buffered.
            var frame = _frames.FlushIdle();
            if (frame != null)
                TryEmitWeight(frame);
        }

        private void TryEmitWeight(string frame)
        {
            if (string.IsNullOrWhiteSpace(frame))
                return;

            var weight = _parser.TryParse(frame);
            _logger.LogDebug("SerialScaleReader parsed [{Frame}] -> {Weight}", frame, weight?.ToString() ?? "null");
            if (weight is null)
                return;

            // Stability is updated before the event fires, so handlers reading IsStable see the
            // value for this weight.
            UpdateStability(weight.Value, _parser.TryParseStability(frame));
            WeightChanged?.Invoke(this, weight.Value);
        }

        /// <summary>
        /// The last frame's weight is gone, so the screen drops back to zero. Stability goes
        /// with it - a scale that was stable has unloaded, not settled.
        /// </summary>
        private void ResetOnDisconnect()
        {
            _stable = false;
            _stableCount = 0;
            _lastWeight = 0;
            _frames.Reset();

            WeightChanged?.Invoke(this, 0m);
        }

        private void UpdateStability(decimal weight, bool? reportedByIndicator)
        {
            if (weight == _lastWeight)
            {
                _stableCount++;
            }
            else
            {
                _stableCount = 0;
                _lastWeight = weight;
            }

            // The indicator's flag wins when the parser returns one. A null flag falls back to the
            // repeat count.
            _stable = reportedByIndicator ?? (_stableCount >= StableThreshold);
        }

        public void Dispose()
        {
            // Blocks until the loop has ended and the port is closed, and only then releases the
            // token source.
            StopAsync().GetAwaiter().GetResult();
            _cts?.Dispose();
            _cts = null;
        }
    }
}
