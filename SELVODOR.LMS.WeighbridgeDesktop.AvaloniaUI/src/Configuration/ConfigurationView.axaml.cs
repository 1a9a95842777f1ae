/*
 * Sets up the configuration screen by giving its lists and scale picker code-built item templates,
 * then keeps the general-settings border's background in step with the view model's
 * IsGeneralSettingsActive flag, recomputing it on every data-context change and on each change
 * notification for that property.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;
using System.ComponentModel;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;

public partial class ConfigurationView : UserControl
{
    private static readonly IBrush GreenTintBrush = new SolidColorBrush(Color.Parse("#ECFDF5"));
    private static readonly IBrush WhiteBrush = Brushes.White;

    public ConfigurationView()
    {
        InitializeComponent();
        _currentView = this;
        // The lists' item templates are the code-built cards of the partial pieces.
        BridgeList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBridgeCard());
        // Each item gets a freshly built control, and the data item argument is ignored, so every
        // card is built the same way.
        PrinterList.ItemTemplate = new FuncDataTemplate<object>((_, _) => PrinterSlotTemplates.BuildPrinterSlot());
        RoutingRuleList.ItemTemplate = new FuncDataTemplate<object>((_, _) => PrintRoutingTemplates.BuildRuleItem());
        UiScaleCombo.ItemTemplate = CreateUiScaleLabelTemplate();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is ConfigurationViewModel vm)
            vm.PropertyChanged += OnVmPropertyChanged;
        ApplyGeneralSettingsBg();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only this property affects the background, so other notifications are ignored.
        if (e.PropertyName == nameof(ConfigurationViewModel.IsGeneralSettingsActive))
            ApplyGeneralSettingsBg();
    }

    private void ApplyGeneralSettingsBg()
    {
        // With no view model, or a data context of another type, the border counts as inactive and
        // falls back to white.
        var active = (DataContext as ConfigurationViewModel)?.IsGeneralSettingsActive ?? false;
        if (GeneralSettingsBd != null)
            GeneralSettingsBd.Background = active ? GreenTintBrush : WhiteBrush;
    }
}
