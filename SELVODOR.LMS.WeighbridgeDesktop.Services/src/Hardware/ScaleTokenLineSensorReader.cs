using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Aligned/not-aligned driven by an indicator's own text in the scale
/// stream.
/// </summary>
/// <remarks>
/// A line containing the not-OK token marks the truck not aligned, any other
/// line containing the OK token marks it aligned, and any other line leaves the
/// state as it is. A dropped scale link clears the aligned state.
/// </remarks>
public sealed class ScaleTokenLineSensorReader : ILineSensorReader
{
    private readonly string _okToken;
    private readonly string _notOkToken;
    private readonly ILogger<ScaleTokenLineSensorReader> _logger;
    private bool _centered;
    private bool _connected;

    public bool IsTruckCentered => _centered;
    public bool IsConnected => _connected;

    // Reads whatever text the scale already puts in the stream; there is
    // nothing in it that can be unavailable on its own.
    public bool IsAvailable => true;

    // There is no button to press — the scale is the master here.
    public bool SupportsManualCheck => false;

    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<bool>? CenteredChanged;

    public ScaleTokenLineSensorReader(
        TcpScaleReader scaleReader,
        string okToken,
        string notOkToken,
        ILogger<ScaleTokenLineSensorReader> logger)
    {
        _okToken = okToken;
        _notOkToken = notOkToken;
        _logger = logger;

        // The handlers are never detached, so the scale reader keeps this instance alive for its
        // own lifetime.
        scaleReader.RawLineReceived += OnRawLine;
        scaleReader.ConnectionStateChanged += OnConnectionChanged;
    }

    // Nothing to start or stop: the scale stream's lifetime is the indicator
    // link's, which this reader does not own. IsConnected tracks the link.
    public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;

    // What the last keyword in the stream said is the only answer there is;
    // a disconnected link has already cleared it.
    public Task<bool> CheckCenteredAsync(CancellationToken ct = default) => Task.FromResult(_centered);

    private void OnConnectionChanged(object? sender, bool connected)
    {
        if (_connected == connected)
            return;

        _connected = connected;
        ConnectionStateChanged?.Invoke(this, connected);

        // No link, no permission: the last keyword read before the link
        // dropped must not outlive it.
        if (!connected)
            SetCentered(false, "scale disconnected");
    }

    private void OnRawLine(object? sender, string line)
    {
        // Ordinal, case-insensitive match on the configured tokens. A line with the not-OK token is
        // never read as aligned, even where that token contains the OK one ("OK" / "NOT OK").
        if (line.Contains(_okToken, StringComparison.OrdinalIgnoreCase)
            && !line.Contains(_notOkToken, StringComparison.OrdinalIgnoreCase))
        {
            SetCentered(true, line);
            return;
        }

        if (line.Contains(_notOkToken, StringComparison.OrdinalIgnoreCase))
        {
            SetCentered(false, line);
            return;
        }

        // Anything else is a weighment read — neutral, not a revocation.
    }

    private void SetCentered(bool value, string reason)
    {
        // A repeated keyword raises no event, only the first change does.
        if (value == _centered)
            return;

        _centered = value;
        _logger.LogDebug(
            "ScaleTokenLineSensorReader: IsTruckCentered → {State} (reason: [{Reason}])",
            _centered, reason);
        CenteredChanged?.Invoke(this, _centered);
    }
}
