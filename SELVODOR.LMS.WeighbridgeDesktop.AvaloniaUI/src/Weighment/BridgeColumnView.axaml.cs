/*
 * Pressing Enter in the Entry Pass text box runs the bound WeighmentViewModel's LoadPlanCommand,
 * if the command reports it can execute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;

/// <summary>
/// Compact bridge column: Entry Pass entry and Load Plan trigger.
/// </summary>
public partial class BridgeColumnView : UserControl
{
    public BridgeColumnView()
    {
        InitializeComponent();
    }

    private void EntryPassTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Other keys return at once, and the event is never marked handled, even for Enter.
        if (e.Key != Key.Enter) return;

        // Nothing happens if the DataContext is not a WeighmentViewModel or if CanExecute returns
        // false.
        if (DataContext is WeighmentViewModel vm && vm.LoadPlanCommand.CanExecute(null))
        {
            vm.LoadPlanCommand.Execute(null);
        }
    }
}
