using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;

public partial class ConfigurationView
{
    /// <summary>The view now showing the print rules; the static rule templates build their job rows through it.</summary>
    private static ConfigurationView? _currentView;

    private partial class PrinterSlotTemplates
    {
        /// <summary>A thermal text-size choice with the head size it prints at.</summary>
        private static Control BuildThermalTextSizeItem() => PercentLabel(percent =>
            PrintTextScale.NamedSizeFor(PrinterType.EscPosThermal, percent) switch
            {
                PrintTextSize.Large => $"{percent}% — double width and height",
                PrintTextSize.Tall => $"{percent}% — double height",
                _ => $"{percent}% — normal",
            });

        /// <summary>A rendered-form text-size choice.</summary>
        private static Control BuildFormTextSizeItem() => PercentLabel(percent => $"{percent}%");

        private static TextBlock PercentLabel(Func<int, string> text)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding { Converter = new FuncValueConverter<int, string>(text) });
            return label;
        }
    }

    private static partial class PrintRoutingTemplates
    {
        private static Control BuildOutputItem() => _currentView!.BuildPrintOutputRow();
    }
}
