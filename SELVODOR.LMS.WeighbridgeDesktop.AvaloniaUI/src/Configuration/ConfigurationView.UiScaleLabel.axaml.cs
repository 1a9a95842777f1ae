/*
 * Builds a data template whose items render as a TextBlock showing the current value passed
 * through the "UiScaleLabel" converter resource.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;

public partial class ConfigurationView : UserControl
{
    private IDataTemplate CreateUiScaleLabelTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => CreateUiScaleLabel());
    }

    private Control CreateUiScaleLabel()
    {
        var textBlock = new TextBlock();
        // With no path, the binding reads the whole data context; if the resource isn't a
        // converter, the value is shown unconverted.
        var binding = new Binding
        {
            Converter = this.FindResource("UiScaleLabel") as IValueConverter
        };
        textBlock.Bind(TextBlock.TextProperty, binding);
        return textBlock;
    }
}
