namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;

/// <summary>
/// Provides view navigation for the weighbridge shell.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// Navigates to the view identified by <paramref name="viewKey"/>.
    /// </summary>
    void NavigateTo(string viewKey);

    /// <summary>
    /// Gets the current view key.
    /// </summary>
    string? CurrentView { get; }
}
