/*
 * Starts and stops one fixed set of devices (scale, QR scanner, line sensor and barrier gate),
 * awaiting each in turn.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

public sealed class HardwareStartupService
{
    private readonly IScaleReader _scale;
    private readonly IQrScanner _scanner;
    private readonly ILineSensorReader _sensor;
    private readonly IBarrierGate _gate;

    public HardwareStartupService(
        IScaleReader scale,
        IQrScanner scanner,
        ILineSensorReader sensor,
        IBarrierGate gate)
    {
        _scale = scale;
        _scanner = scanner;
        _sensor = sensor;
        _gate = gate;
    }

    public async Task StartAllAsync(CancellationToken ct = default)
    {
        // Nothing catches here: if one device throws, the devices after it are never started.
        await _scale.StartAsync(ct);
        await _scanner.StartAsync(ct);
        await _sensor.StartAsync(ct);
        await _gate.StartAsync(ct);
    }

    public async Task StopAllAsync(CancellationToken ct = default)
    {
        // Stops follow the start order, and a throw skips stopping the devices after it.
        await _scale.StopAsync(ct);
        await _scanner.StopAsync(ct);
        await _sensor.StopAsync(ct);
        await _gate.StopAsync(ct);
    }
}
