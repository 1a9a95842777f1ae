namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Resolves a scale, an optional gate (NULL for detach/scan-only lines) and
/// an optional QR scanner for every weighbridge line assigned to the
/// warehouse — GET /weighbridge/config.
///
/// The weighbridge bridge instance (HW row)
/// is the one position-committed hardware ID in the app — scale/boom/
/// scanner are scoped to a LINE, not to a warehouse or a global device ID.
/// Weigh-in/out tabs are bridge-pinned (<see cref="BridgeOption"/> is what
/// they bind to); QR scan routing, the open-truck query and scale→focus
/// are line-scoped and can see trucks on any bridge, not just their
/// own.
/// </summary>
public interface IBridgeService
{
    /// <summary>Bridge/line pairs, resolved when the selected warehouse's config loads.</summary>
    IReadOnlyList<BridgeOption> Bridges { get; }

    /// <summary>
    /// Every bridge has a scale, so unlike GetGate this never returns null. Pass a BridgeId taken
    /// from Bridges.
    /// </summary>
    IScaleReader GetScale(int bridgeId);

    /// <summary>NULL when the bridge's line has NoGate — weighing still works without a boom.</summary>
    IBarrierGate? GetGate(int bridgeId);

    /// <summary><see cref="IQrScanner.IsConnected"/> stays false when the line has no scanner configured.</summary>
    IQrScanner GetScanner(int bridgeId);

    /// <summary>
    /// Holland-detach centering sensor (ShowLine144Sensor). Never null:
    /// <see cref="ILineSensorReader.IsAvailable"/> is false when the line is
    /// in the registry but has no sensor wired (non-detach lines), and the
    /// factory degrades to <see cref="ILineSensorReader"/>.Null when the
    /// bridge is unknown to the selected warehouse config.
    /// </summary>
    ILineSensorReader GetLineSensor(int bridgeId);
}
