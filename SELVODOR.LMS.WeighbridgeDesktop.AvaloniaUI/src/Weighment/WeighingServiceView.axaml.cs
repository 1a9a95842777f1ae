/*
 * Code-behind for the weighing service screen. The constructor assigns control and item templates
 * and adds a print column to the history grid. When the view loads, it connects the document and
 * truck search boxes to the view model and loads both lists if they are empty. The tab and mode
 * radio buttons pass the user's choice to view model commands, and two flags stop the handlers
 * from running again while a command is still executing.
 */
using System.Threading;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;

public partial class WeighingServiceView : UserControl
{
    /// <summary>
    /// Set to true while SetModeCommand runs, so any weight-mode IsCheckedChanged raised during
    /// that call returns early instead of executing the command again.
    /// </summary>
    private bool _settingMode;
    /// <summary>
    /// Does the same job as _settingMode, but for the entry-form and history tab radios.
    /// </summary>
    private bool _settingTab;

    public WeighingServiceView()
    {
        // This call must come first, because the named controls used below are only available
        // after the markup is loaded.
        InitializeComponent();

        // Templates built in WeighingServiceView.g.cs.
        EntryFormTabRadio.Template = CreateUnderlineTabTemplate();
        HistoryTabRadio.Template = CreateUnderlineTabTemplate();
        EmptyWeightRadio.Template = CreateCardTemplate();
        FullWeightRadio.Template = CreateCardTemplate();
        BridgePicker.ItemTemplate = CreateBridgeNameTemplate();
        DocumentPicker.ItemTemplate = CreateDisplayTemplate();
        DocumentItemPicker.ItemTemplate = CreateDisplayTemplate();
        TruckPicker.ItemTemplate = CreateDisplayTemplate();
        // This column is added in code, so it appears after any columns declared in the markup.
        HistoryGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "PRINT",
            Width = new DataGridLength(80),
            CellTemplate = CreatePrintButtonTemplate(),
        });
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Wire async populators for AutoCompleteBox suggestions.
        if (DataContext is WeighingServiceViewModel vm)
        {
            // The pickers are only connected if the DataContext is already a
            // WeighingServiceViewModel when Loaded fires. Otherwise they have no populator.
            DocumentPicker.AsyncPopulator = vm.SearchServiceDocumentsAsync;
            TruckPicker.AsyncPopulator = vm.SearchTrucksAsync;

            // Load on view activation (Loaded), not in constructor
            // This ensures data loads when user actually accesses the weighing service
            if (vm.ServiceDocuments.Count == 0)
                vm.LoadServiceDocumentsCommand.Execute(null);
            // Because of the Count checks, loading the view again does not reload lists that
            // already have items.
            if (vm.Trucks.Count == 0)
                vm.LoadTrucksCommand.Execute(null);
        }
    }

    /// <summary>
    /// This is async void, so an exception from the search is not returned to any caller. It
    /// searches with the current Text, which may be empty, and the search cannot be cancelled.
    /// </summary>
    private async void Picker_GotFocus(object? sender, GotFocusEventArgs e)
    {
        if (sender is not AutoCompleteBox picker) return;
        if (DataContext is not WeighingServiceViewModel vm) return;

        // Show suggestions using current Text
        if (picker == TruckPicker)
            await vm.SearchTrucksAsync(picker.Text, CancellationToken.None);
        else
            await vm.SearchServiceDocumentsAsync(picker.Text, CancellationToken.None);

        // The drop-down opens only after the search has finished, so the suggestions are already
        // updated when it appears.
        picker.IsDropDownOpen = true;
    }

    private void EmptyWeightRadio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_settingMode) return;

        // A radio button also raises this event when it becomes unchecked. Only the newly checked
        // button, with IsChecked equal to true, runs a command.
        if (sender is RadioButton rb && rb.IsChecked == true)
        {
            if (DataContext is WeighingServiceViewModel vm)
            {
                // The flag is cleared right after Execute, so the guard only applies to events
                // raised during the command's synchronous work.
                _settingMode = true;
                vm.SetModeCommand.Execute(WeighingMode.EmptyWeight);
                _settingMode = false;
            }
        }
    }

    private void FullWeightRadio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_settingMode) return;

        if (sender is RadioButton rb && rb.IsChecked == true)
        {
            if (DataContext is WeighingServiceViewModel vm)
            {
                _settingMode = true;
                vm.SetModeCommand.Execute(WeighingMode.FullWeight);
                _settingMode = false;
            }
        }
    }

    private void EntryFormTabRadio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Events raised while a tab command is running are ignored here.
        if (_settingTab) return;

        if (sender is RadioButton rb && rb.IsChecked == true)
        {
            if (DataContext is WeighingServiceViewModel vm)
            {
                _settingTab = true;
                vm.ShowEntryFormCommand.Execute(null);
                _settingTab = false;
            }
        }
    }

    private void HistoryTabRadio_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_settingTab) return;

        if (sender is RadioButton rb && rb.IsChecked == true)
        {
            if (DataContext is WeighingServiceViewModel vm)
            {
                _settingTab = true;
                vm.ShowHistoryCommand.Execute(null);
                _settingTab = false;
            }
        }
    }
}
