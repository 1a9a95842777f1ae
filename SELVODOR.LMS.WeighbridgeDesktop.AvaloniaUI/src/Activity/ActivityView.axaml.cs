using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Activity;

/// <summary>
/// The searchable record of every supervisor authorisation and refusal.
/// There is no Window of its own.
/// </summary>
public partial class ActivityView : UserControl
{
    public ActivityView()
    {
        // Bindings here are resolved at runtime, so the view model must be set as DataContext by
        // the host.
        InitializeComponent();
    }
}
