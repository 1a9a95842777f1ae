namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;

/// <summary>
/// Startup facts captured before the host configuration exists.
/// </summary>
public sealed class StartupConfigDiagnostics
{
    /// <summary>
    /// <c>true</c> when the local settings file existed but could not be parsed.
    /// </summary>
    public bool LocalSettingsCorrupt { get; init; }
}
