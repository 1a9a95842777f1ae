namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Null means the user cancelled. Callers skip the export rather than writing to a default path.
/// </summary>
public interface ISaveFileDialogService
{
    /// <summary>
    /// Shows a native save-file picker; returns the chosen full path, or null
    /// when the user cancelled.
    /// </summary>
    Task<string?> ShowAsync(string title, string suggestedFileName);
}
