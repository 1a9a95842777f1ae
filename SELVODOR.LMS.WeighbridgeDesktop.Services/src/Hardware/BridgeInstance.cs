using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// One bridge's hardware, wired: scale, barrier gate, QR scanner, line sensor
/// and stability sensor. The unit of lifetime for a weighing line — start it
/// when the line goes live, dispose it when it goes away.
/// </summary>
public sealed class BridgeInstance : IAsyncDisposable
{
    private readonly ILogger<BridgeInstance>? _logger;

    public BridgeInstance(
        BridgeConfig config,
        IScaleReader scale,
        IBarrierGate gate,
        IQrScanner scanner,
        ILineSensorReader lineSensor,
        IStabilitySensor stabilitySensor,
        ILogger<BridgeInstance>? logger = null)
    {
        Config = config;
        Scale = scale;
        Gate = gate;
        Scanner = scanner;
        LineSensor = lineSensor;
        StabilitySensor = stabilitySensor;
        _logger = logger;
    }

    public BridgeConfig Config { get; }

    public IScaleReader Scale { get; }

    public IBarrierGate Gate { get; }

    public IQrScanner Scanner { get; }

    public ILineSensorReader LineSensor { get; }

    /// <summary>
    /// This bridge's stability sensor. Not started or stopped with the other
    /// devices.
    /// </summary>
    public IStabilitySensor StabilitySensor { get; }

    /// <summary>
    /// Start every device in declaration order.
    ///
    /// <para>
    /// Each start is isolated. Without isolation one unopenable port leaves the
    /// rest closed — and worse, the throw escapes partway through the bridge
    /// loop, so every bridge listed after the broken one never starts at all.
    /// </para>
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The scale starts first. A TCP scale feeds the token line sensor, which is started after
        // it.
        await StartDeviceAsync("scale", () => Scale.StartAsync(ct));
        await StartDeviceAsync("QR scanner", () => Scanner.StartAsync(ct));
        await StartDeviceAsync("line sensor", () => LineSensor.StartAsync(ct));
        await StartDeviceAsync("barrier gate", () => Gate.StartAsync(ct));
    }

    private async Task StartDeviceAsync(string device, Func<Task> start)
    {
        try
        {
            // Every exception is swallowed here, including cancellation, so a cancelled start
            // still goes on to try the remaining devices.
            await start();
        }
        catch (Exception ex)
        {
            _logger?.LogError(
                ex,
                "Bridge {BridgeId} ({BridgeName}): {Device} failed to start — continuing without it.",
                Config.BridgeId, Config.BridgeName, device);
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Stop runs in reverse start order, gate first. Stops are not isolated: one throwing stop
        // skips the devices after it.
        await Gate.StopAsync(ct);
        await LineSensor.StopAsync(ct);
        await Scanner.StopAsync(ct);
        // A serial reader shared between lines is stopped by each line that holds it.
        await Scale.StopAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose only stops. The devices themselves are not disposed here, and the stability
        // sensor is not touched.
        await StopAsync();
    }
}
