using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// A line with no alignment sensor: never connected, never centered, and not available, so the
/// weighing page treats the line as having no sensor gate.
/// </summary>
public sealed class NullLineSensorReader : ILineSensorReader
{
    public bool IsTruckCentered => false;
    public bool IsConnected => false;
    public bool IsAvailable => false;
    public bool SupportsManualCheck => false;

    public event EventHandler<bool>? ConnectionStateChanged { add { } remove { } }
    public event EventHandler<bool>? CenteredChanged { add { } remove { } }

    public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool> CheckCenteredAsync(CancellationToken ct = default) => Task.FromResult(false);
}
