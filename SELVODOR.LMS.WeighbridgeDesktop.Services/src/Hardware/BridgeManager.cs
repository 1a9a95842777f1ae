using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Owns one <see cref="BridgeInstance"/> per <c>IsEnable</c> bridge: builds the
/// whole graph from configuration and tears it back down as a unit.
///
/// Only ENABLED bridges get hardware — a saved-but-disabled plant must not claim
/// a COM port. Disabled configs stay in the list for when they are switched back
/// on; see <see cref="BridgeConfig.IsEnable"/>.
/// </summary>
public sealed class BridgeManager : IAsyncDisposable, IBridgePrintConfigUpdater
{
    private readonly IReadOnlyList<BridgeConfig> _configs;
    private readonly BridgeHardwareFactory _factory;
    private readonly Func<BridgeConfig, bool> _runs;
    private IReadOnlyList<BridgeInstance>? _bridges;

    /// <summary>
    /// The enabled bridges, built on first request.
    /// </summary>
    public IReadOnlyList<BridgeInstance> Bridges =>
        _bridges ??= _configs
            .Where(c => c.IsEnable && _runs(c))
            .Select(_factory.Create)
            .ToList();

    /// <param name="runs">
    /// Optional second filter: bridges are enabled BY configuration, but which of
    /// them THIS instance drives is answered here. Defaults to all of them.
    /// </param>
    public BridgeManager(
        IReadOnlyList<BridgeConfig> configs,
        BridgeHardwareFactory factory,
        Func<BridgeConfig, bool>? runs = null)
    {
        _configs = configs;
        _factory = factory;
        _runs = runs ?? (_ => true);
    }

    /// <summary>
    /// Start every enabled bridge in configuration order, each in isolation: see
    /// <see cref="BridgeInstance.StartAsync"/>.
    /// </summary>
    public async Task StartAllAsync(CancellationToken ct = default)
    {
        // Touching Bridges here is what builds the hardware, so nothing exists until the first
        // start or lookup.
        foreach (BridgeInstance bridge in Bridges)
        {
            await bridge.StartAsync(ct);
        }
    }

    public async Task StopAllAsync(CancellationToken ct = default)
    {
        // Without this check, stopping would build hardware only to stop it.
        if (_bridges is null)
        {
            return;
        }

        // Bridges stop in sequence. One throwing bridge stops the loop, and later bridges stay
        // running.
        foreach (BridgeInstance bridge in _bridges)
        {
            await bridge.StopAsync(ct);
        }
    }

    /// <summary>
    /// Swap one bridge's print settings in place
    /// (<see cref="IBridgePrintConfigUpdater"/>). Unknown bridge ids are ignored.
    /// </summary>
    public void ApplyPrintConfig(
        int bridgeId,
        List<PrinterConfig> printers,
        PrintRoutingConfig printRouting)
    {
        // This lookup builds all bridges if they have not been built yet. If ids repeat, only the
        // first match is updated.
        BridgeInstance? bridge = Bridges.FirstOrDefault(b => b.Config.BridgeId == bridgeId);
        if (bridge is null)
        {
            return;
        }

        // The config object is shared with the devices built from it, so they see the new settings
        // from this point on. The two assignments are not atomic together.
        bridge.Config.Printers = printers;
        bridge.Config.PrintRouting = printRouting;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAllAsync();
    }
}
