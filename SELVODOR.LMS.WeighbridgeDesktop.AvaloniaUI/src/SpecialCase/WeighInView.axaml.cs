/*
 * Code-behind for a weigh-in user control: pressing Enter in the entry pass box runs the view
 * model's LoadPlanCommand, and checking either phase radio button writes the matching DetachPhase
 * into the view model's SelectedPhase. A shared flag makes both radio handlers ignore events
 * raised while a phase is being set.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.SpecialCase;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.SpecialCase;

/// <summary>
/// Weigh In view for entering pass slip numbers, selecting detach phase, and capturing weighments.
/// </summary>
public partial class WeighInView : UserControl
{
    /// <summary>
    /// True only while a handler assigns SelectedPhase, so checked-changed events raised during
    /// that assignment return early instead of setting the phase again.
    /// </summary>
    private bool _settingPhase;

    public WeighInView()
    {
        InitializeComponent();
        // The card and bridge-name templates live in WeighInView.Templates.axaml.cs; the markup picks them up by key.
        Resources["CaptureCardTemplate"] = CaptureCardTemplate;
        Resources["BridgeNameTemplate"] = BridgeNameTemplate;
    }

    private void EntryPassTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var vm = DataContext as WeighInViewModel;
            // With no WeighInViewModel as DataContext this comparison is false, so Enter does
            // nothing; CanExecute is also honoured.
            if (vm?.LoadPlanCommand.CanExecute(null) == true)
            {
                vm.LoadPlanCommand.Execute(null);
            }
        }
    }

    private void Phase1Radio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_settingPhase)
            return;

        // Only a radio becoming checked sets the phase; the unchecked event from the other radio
        // is ignored.
        if (sender is RadioButton radio && radio.IsChecked == true)
        {
            if (DataContext is WeighInViewModel vm)
            {
                _settingPhase = true;
                vm.SelectedPhase = WeighInViewModel.DetachPhase.Phase1;
                _settingPhase = false;
            }
        }
    }

    private void Phase2Radio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_settingPhase)
            return;

        if (sender is RadioButton radio && radio.IsChecked == true)
        {
            if (DataContext is WeighInViewModel vm)
            {
                _settingPhase = true;
                vm.SelectedPhase = WeighInViewModel.DetachPhase.Phase2;
                _settingPhase = false;
            }
        }
    }
}
