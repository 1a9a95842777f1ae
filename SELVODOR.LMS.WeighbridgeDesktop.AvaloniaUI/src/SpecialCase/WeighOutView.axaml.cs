/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.SpecialCase;

public partial class WeighOutView : UserControl
{
    public WeighOutView()
    {
        InitializeComponent();
    }
}
