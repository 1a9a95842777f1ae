namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>
/// The whole per-user settings file as Configuration Save writes it: the bridges, the API section
/// and the app section, under the names the startup reader and the configuration system read.
/// </summary>
public sealed record SettingsDocument<TBridges, TApi, TApp>(TBridges Bridges, TApi ApiSettings, TApp AppSettings);

/// <summary>The API section of the settings file: its one value, the server base URL.</summary>
public sealed record ApiSection<T>(T BaseUrl);
