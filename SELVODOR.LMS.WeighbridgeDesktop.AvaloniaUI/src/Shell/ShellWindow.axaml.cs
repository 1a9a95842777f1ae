using System;
using Avalonia.Controls;
using Avalonia.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();

        // Real NotificationService is now wired up → every toast pops over the
        // shell, whatever page is showing.
        Opened += (_, _) =>
        {
            // Attach needs the opened window, so it runs in Opened rather than the constructor.
            AvaloniaNotificationService.Attach(this);
            ApplyUiScale();
        };
        SizeChanged += (_, _) => ApplyUiScale();
        ScalingChanged += (_, _) => ApplyUiScale();
        // The scale percent comes from the view model, so swapping DataContext must rescale too.
        DataContextChanged += (_, _) => ApplyUiScale();
    }

    /// <summary>
    /// Applies the administrator's UI-scale setting. The shell content is rendered inside a LayoutTransformControl
    /// scaled by the factor that FITS this window — authored at 1280×800, so the
    /// displayed layout never changes — times the admin's tablet-mode percentage.
    /// Re-applied on open, every resize and every DPI change, so the pixel size
    /// stays constant while the window moves between displays at different DPI.
    /// </summary>
    private void ApplyUiScale()
    {
        // null only in the brief window before InitializeComponent completes —
        // the element `x:Name="RootScale"` in ShellWindow.axaml is the authoring
        // side of this contract; rename both or the guard below silently no-ops.
        if (RootScale is null) return;
        // With no ShellViewModel as DataContext the admin percentage falls back to 100, so only
        // the fit-to-window factor applies.
        var pct = (DataContext as ShellViewModel)?.UiScalePercent ?? Common.Config.UiScale.DefaultPercent;
        var factor = Common.Config.UiScale.FactorFor(ClientSize.Width, ClientSize.Height, pct);
        // Within 0.001 of 1 the transform is cleared rather than set to an identity scale, so an
        // unscaled window does no transform work; otherwise a new ScaleTransform replaces the old
        // one on every call.
        RootScale.LayoutTransform = Math.Abs(factor - 1) < 0.001
            ? null
            : new Avalonia.Media.ScaleTransform(factor, factor);
    }
}
