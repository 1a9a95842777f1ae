namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// A line's operator gets notified ONLY of their own line's outcomes (9-10
/// June: "cross-notification" rule is a bug — LINE 1 and LINE 2
/// weighbridges operate separately; a broadcast that fires when line B
/// finishes pollutes line A's operator UI). Optional so services without a
/// line scope yet (none today) and non-weighbridge callers degrade to
/// "notify everyone", never to silence.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// With lineName null the message goes to every line. With a name, only that line's operator
    /// sees it.
    /// </summary>
    void ShowSuccess(string message, string? lineName = null);
    /// <summary>
    /// Same line routing as ShowSuccess. Null broadcasts to all lines.
    /// </summary>
    void ShowError(string message, string? lineName = null);
    /// <summary>
    /// Same line routing as ShowSuccess. Null broadcasts to all lines.
    /// </summary>
    void ShowWarning(string message, string? lineName = null);

    /// <summary>
    /// Modal yes/no confirmation. Synchronous — it can be called from any
    /// binding handler/click, but MUST run on the UI thread.
    /// </summary>
    bool ShowConfirm(string message, string title = "Confirm", string? lineName = null);

    /// <summary>
    /// Themed modal yes/no confirmation for async flows (hardware-offline second
    /// weigh, etc.). Falls back to <see cref="ShowConfirm"/> when no modal
    /// host is wired.
    /// </summary>
    Task<bool> ShowConfirmAsync(string message, string title = "Confirm", string confirmText = "OK", string cancelText = "Cancel", string? lineName = null);
}
