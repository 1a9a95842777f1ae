/*
 * Shows success, error and warning messages and confirmations as custom modal windows over one
 * owner window. That owner and the toast manager are static, so every instance shares them, and
 * AvaloniaAllocationLimitDialogService reads the same window through Owner. Attach must run first.
 * Until then, messages fall back to toasts, or to nothing if no manager exists, and every
 * confirmation answers false. Messages pass from ShowMessage, which picks toast or dialog and
 * changes thread, to ShowMessageCore. Confirmations pass from ShowConfirmAsync to
 * ShowConfirmCoreAsync, which awaits the close. Both dialog kinds get their content from
 * BuildBody, which puts an accent bar, an optional line banner, the title, the message and the
 * buttons in a stack.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;
/// <summary>
/// Messages and confirmations are shown as modal dialogs over the window
/// passed to Attach(). Until such a window is attached, messages fall back
/// to toasts from the WindowNotificationManager and confirmations answer no.
/// </summary>
public sealed class AvaloniaNotificationService : INotificationService
{
    /// <summary>
    /// Set only by Attach, which overwrites both fields, so a later Attach replaces the anchoring
    /// window for all instances.
    /// </summary>
    private static WindowNotificationManager? _manager;
    private static Window? _owner;

    private const string AccentSuccess = "#16A34A";
    private const string AccentError = "#DC2626";
    private const string AccentWarning = "#D97706";
    private const string AccentInfo = "#F5C518";

    /// <summary>Exposed so AvaloniaAllocationLimitDialogService can reuse the
    /// same anchoring window instead of reading _owner directly.</summary>
    internal static Window? Owner => _owner;

    /// <summary>
    /// The toast manager is created for any TopLevel, but the owner is set only when root is a
    /// Window. Any other root leaves the owner null, so messages stay toasts, shown top right with
    /// at most 4 at once.
    /// </summary>
    public static void Attach(TopLevel root)
    {
        _manager = new WindowNotificationManager(root)
        {
            Position = NotificationPosition.TopRight,
            MaxItems = 4,
        };
        _owner = root as Window;
    }

    public void ShowSuccess(string message, string? lineName = null)
        => ShowMessage("Success", message, AccentSuccess, NotificationType.Success, lineName);

    public void ShowError(string message, string? lineName = null)
        => ShowMessage("Error", message, AccentError, NotificationType.Error, lineName);

    public void ShowWarning(string message, string? lineName = null)
        => ShowMessage("Warning", message, AccentWarning, NotificationType.Warning, lineName);

    public bool ShowConfirm(string message, string title = "Confirm", string? lineName = null)
    {
        // Synchronous fallback only: shows the message and always answers no.
        ShowMessage(title, message, AccentInfo, NotificationType.Information, lineName);
        return false;
    }

    /// <summary>
    /// Without an owner this returns false at once, without showing anything, on whatever thread
    /// called it.
    /// </summary>
    public async Task<bool> ShowConfirmAsync(
        string message, string title = "Confirm",
        string confirmText = "OK", string cancelText = "Cancel",
        string? lineName = null)
    {
        if (_owner is null)
        {
            return false;
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => ShowConfirmCoreAsync(message, title, confirmText, cancelText, lineName));
        }

        return await ShowConfirmCoreAsync(message, title, confirmText, cancelText, lineName);
    }

    private static void ShowMessage(string title, string message, string accentHex, NotificationType fallbackType, string? lineName)
    {
        // Without an owner the accent colour goes unused and the NotificationType picks the toast
        // style. If Attach never ran, _manager is null and the message is dropped.
        if (_owner is null)
        {
            _manager?.Show(new Notification(title, message, fallbackType));
            return;
        }

        // Post queues the work and returns at once, so a caller on another thread continues before
        // the dialog even exists.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowMessageCore(title, message, accentHex, lineName));
            return;
        }

        ShowMessageCore(title, message, accentHex, lineName);
    }

    private static void ShowMessageCore(string title, string message, string accentHex, string? lineName)
    {
        // Checked again because a posted call runs some time after the check in ShowMessage.
        if (_owner is null)
        {
            return;
        }

        // IsDefault lets Enter press OK. Escape is handled on the window below, so both keys close
        // the message.
        var okButton = new Button
        {
            Content = "OK",
            Background = new SolidColorBrush(Color.Parse(accentHex)),
            Foreground = new SolidColorBrush(Colors.White),
            Padding = new Thickness(24, 8),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true,
        };

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Colors.White),
            Content = BuildBody(title, message, accentHex, okButton, lineName),
        };

        okButton.Click += (_, _) => dialog.Close();
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                dialog.Close();
            }
        };

        // The task from ShowDialog is not awaited, so this method returns once the modal is open,
        // not after it closes.
        dialog.ShowDialog(_owner);
    }

    /// <summary>
    /// buttonRow can be a single button or a panel of buttons, placed last inside the padded area.
    /// The line banner goes between the accent bar and the text, and only when LineBanner.For
    /// returns a control for lineName.
    /// </summary>
    private static Control BuildBody(string title, string message, string accentHex, Control buttonRow, string? lineName)
    {
        var accentBar = new Border { Height = 4, Background = new SolidColorBrush(Color.Parse(accentHex)) };

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#111827")),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var messageText = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#111827")),
            Margin = new Thickness(0, 0, 0, 20),
        };

        var inner = new StackPanel
        {
            Margin = new Thickness(24),
        };
        inner.Children.Add(titleText);
        inner.Children.Add(messageText);
        inner.Children.Add(buttonRow);

        var stack = new StackPanel();
        stack.Children.Add(accentBar);
        var banner = LineBanner.For(lineName);
        if (banner is not null)
        {
            stack.Children.Add(banner);
        }
        stack.Children.Add(inner);

        return stack;
    }

    private static async Task<bool> ShowConfirmCoreAsync(string message,
    string title,
    string confirmText,
    string cancelText,
    string? lineName)
    {
        if (_owner is null)
        {
            return false;
        }

        // Starts false, so closing the window from its frame without pressing a button answers no.
        var result = false;

        var yesButton = new Button
        {
            Content = confirmText,
            Background = new SolidColorBrush(Color.Parse(AccentInfo)),
            Foreground = new SolidColorBrush(Color.Parse("#111827")),
            Padding = new Thickness(16, 8),
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = FontWeight.SemiBold,
            IsDefault = true,
        };
        var noButton = new Button
        {
            Content = cancelText,
            Padding = new Thickness(16, 8),
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttonRow.Children.Add(yesButton);
        buttonRow.Children.Add(noButton);

        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Colors.White),
            Content = BuildBody(title, message, AccentInfo, buttonRow, lineName),
        };

        // Each handler sets result before Close, so when the awaited ShowDialog resumes it returns
        // the button that was pressed.
        yesButton.Click += (_, _) =>
        {
            result = true;
            dialog.Close();
        };

        noButton.Click += (_, _) =>
        {
            result = false;
            dialog.Close();
        };

        await dialog.ShowDialog(_owner);
        return result;
    }
}
