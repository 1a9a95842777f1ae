using System.Linq;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;

/// <summary>
/// Core contract implementation backed by the Services hardware layer.
/// </summary>
internal sealed class BridgeService : Core.Contracts.IBridgeService
{
    private readonly BridgeManager _manager;

    private IReadOnlyList<BridgeOption>? _bridges;

    // Copied once, on first read rather than here, so that building this service does not build
    // the lines before startup has settled their list; if manager.Bridges later changes, this
    // list won't follow, though lookups below read the manager live.
    public IReadOnlyList<BridgeOption> Bridges => _bridges ??= _manager.Bridges
        .Select(b => new BridgeOption
        {
            BridgeId = b.Config.BridgeId,
            BridgeName = b.Config.BridgeName,
            LineId = b.Config.LineId
        })
        .ToList();

    public BridgeService(BridgeManager manager)
    {
        _manager = manager;
    }

    public IScaleReader? GetScale(int bridgeId)
        => FindBridge(bridgeId)?.Scale;

    public IBarrierGate? GetGate(int bridgeId)
        => FindBridge(bridgeId)?.Gate;

    public IQrScanner? GetScanner(int bridgeId)
        => FindBridge(bridgeId)?.Scanner;

    public ILineSensorReader? GetLineSensor(int bridgeId)
        => FindBridge(bridgeId)?.LineSensor;

    /// <summary>
    /// Unknown ids give null rather than throwing; duplicate ids resolve to the first match.
    /// </summary>
    private BridgeInstance? FindBridge(int bridgeId)
        => _manager.Bridges.FirstOrDefault(b => b.Config.BridgeId == bridgeId);
}
