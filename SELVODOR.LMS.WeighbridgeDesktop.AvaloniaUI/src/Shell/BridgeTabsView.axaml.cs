/*
 * Avalonia control that passes its lane scroll area's new width to the bound tabs view model on
 * each resize.
 */
using Avalonia.Controls;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;

public partial class BridgeTabsView : UserControl
{
    public BridgeTabsView() => InitializeComponent();

    private void LaneScroll_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Resizes are ignored while DataContext is null or another type.
        if (DataContext is BridgeTabsViewModel vm)
            vm.ViewportWidth = e.NewSize.Width;
    }
}
