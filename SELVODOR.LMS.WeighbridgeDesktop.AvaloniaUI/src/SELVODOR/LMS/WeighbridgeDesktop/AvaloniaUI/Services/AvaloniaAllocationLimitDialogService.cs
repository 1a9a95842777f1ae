/*
 * Asks the operator how to proceed when the server reports an allocation limit, and returns the
 * answer as an AllocationLimitChoice. ShowAsync moves the work onto the UI thread if needed, and
 * ShowCoreAsync builds and awaits the modal. The modal is anchored to the window held by
 * AvaloniaNotificationService.Owner, so it only appears once that service has been attached to a
 * Window. Each button handler writes a shared local result and then closes the dialog, and that
 * value is read after the awaited close. The internal helpers CreateDialog and CreateButton supply
 * the window and buttons.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

public sealed class AvaloniaAllocationLimitDialogService : IAllocationLimitDialogService
{
    public async Task<AllocationLimitChoice> ShowAsync(string serverMessage)
    {
        // Avalonia controls must be created and shown on the UI thread. From any other thread,
        // InvokeAsync runs ShowCoreAsync there, and awaiting the returned task gives back the
        // operator's choice.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => ShowCoreAsync(serverMessage));
        }

        return await ShowCoreAsync(serverMessage);
    }

    private static async Task<AllocationLimitChoice> ShowCoreAsync(string serverMessage)
    {
        var owner = AvaloniaNotificationService.Owner;
        // With no owner window (Attach not called, or its root was not a Window), no dialog is
        // shown and the caller gets Cancelled, the same as an explicit cancel.
        if (owner is null)
        {
            return AllocationLimitChoice.Cancelled;
        }

        // Cancelled is the starting value, so closing the window from its title bar without
        // pressing a button still returns Cancelled.
        var result = AllocationLimitChoice.Cancelled;
        var dark = new SolidColorBrush(Color.Parse("#111827"));
        var muted = new SolidColorBrush(Color.Parse("#6B7280"));

        var heading = new TextBlock
        {
            Text = "Allocation limit reached",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = dark,
            Margin = new Thickness(0, 0, 0, 6),
        };

        // A null, empty or whitespace server message is replaced by built-in text, so the dialog
        // never shows an empty message line.
        var message = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(serverMessage)
                ? "This outbound plan has no allocation left for another ordinary truck."
                : serverMessage,
            FontSize = 12,
            Foreground = dark,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };

        var explainer = new TextBlock
        {
            Text = "A truck carrying the remaining cargo is exempt, but it has to be marked as such. Choose Temporary as well when the load may still change on the ground.",
            FontSize = 11,
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };

        var proRate = CreateButton("Pro Rate", primary: true);
        var proRateTemporary = CreateButton("Pro Rate + Temporary", primary: true);
        var cancel = CreateButton("Cancel", primary: false);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(proRate);
        buttons.Children.Add(proRateTemporary);
        buttons.Children.Add(cancel);

        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(heading);
        body.Children.Add(message);
        body.Children.Add(explainer);
        body.Children.Add(buttons);

        var dialog = CreateDialog("Allocation limit", body);

        // The handlers are attached after the dialog exists because each one closes it. Each sets
        // result before Close, so the value is already in place when the await at ShowDialog
        // resumes.
        proRate.Click += (_, _) =>
        {
            result = AllocationLimitChoice.Prorate;
            dialog.Close();
        };
        proRateTemporary.Click += (_, _) =>
        {
            result = AllocationLimitChoice.ProrateAndTemporary;
            dialog.Close();
        };
        cancel.Click += (_, _) =>
        {
            result = AllocationLimitChoice.Cancelled;
            dialog.Close();
        };

        // This await completes only when the dialog closes, so result holds the last button
        // pressed, or Cancelled if none was pressed.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>A fixed-width white modal whose height follows its content, centred on its owner.</summary>
    internal static Window CreateDialog(string title, Control content) =>
        new()
        {
            Title = title,
            Content = content,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Colors.White),
        };

    /// <summary>
    /// Only the font weight differs between primary and other buttons. The right margin of 8 spaces
    /// the buttons in a horizontal row.
    /// </summary>
    internal static Button CreateButton(string text, bool primary) => 
        new()
        {
            Content = text,
            Padding = new Thickness(14, 7),
            Margin = new Thickness(0, 0, 8, 0),
            FontWeight = primary ? FontWeight.SemiBold : FontWeight.Normal,
        };
}
