/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.History;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
