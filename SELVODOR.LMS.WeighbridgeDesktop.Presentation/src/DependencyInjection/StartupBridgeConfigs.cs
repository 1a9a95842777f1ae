using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;

/// <summary>
/// Bridge configurations available at startup.
/// </summary>
internal sealed class StartupBridgeConfigs
{
    /// <summary>
    /// Defaults to an empty list, so unset means no bridges.
    /// </summary>
    public List<BridgeConfig> Bridges { get; init; } = new();
}
