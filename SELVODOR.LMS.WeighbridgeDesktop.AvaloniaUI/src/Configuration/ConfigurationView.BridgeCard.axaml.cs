/*
 * Builds parts of the configuration view in code: factory methods that each return a new converter
 * as object, and a card that shows a weighbridge's name above its scale mode, both taken from
 * bindings on whatever item is its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration
{
    public partial class ConfigurationView : UserControl
    {
        // Converter resources declared in the view's resources
        private static object CreateBoolToBrushConverter()
        {
            // Each call creates a fresh converter, so callers never share one instance.
            return new BoolToBrushConverter();
        }

        private static object CreateEnumEqualsConverter()
        {
            return new EnumEqualsConverter();
        }

        private static object CreateBytesToBitmapConverter()
        {
            return new BytesToBitmapConverter();
        }

        private static object CreatePrintDocTypeLabelConverter()
        {
            return new PrintDocTypeLabelConverter();
        }

        private static object CreateUiScaleLabelConverter()
        {
            return new UiScaleLabelConverter();
        }

        // Card shown for each weighbridge: its name and its scale mode
        private Control BuildBridgeCard()
        {
            var card = new Border();
            // The bridgeCard style class lets outside styles give the border its look.
            card.Classes.Add("bridgeCard");

            var panel = new StackPanel();
            card.Child = panel;

            var nameText = new TextBlock();
            panel.Children.Add(nameText);
            // Binds against the card's inherited DataContext, which needs BridgeName and ScaleMode
            // properties.
            nameText.Bind(TextBlock.TextProperty, new Binding("BridgeName"));
            nameText.FontSize = 13.0;
            nameText.FontWeight = FontWeight.SemiBold;
            // A missing or non-brush resource makes the as cast yield null.
            nameText.Foreground = this.FindResource("TextPrimary") as IBrush;

            var scaleModeText = new TextBlock();
            panel.Children.Add(scaleModeText);
            scaleModeText.Bind(TextBlock.TextProperty, new Binding("ScaleMode"));
            scaleModeText.FontSize = 11.0;
            scaleModeText.Foreground = this.FindResource("TextSecondary") as IBrush;
            // The 2-unit top margin spaces this line below the name.
            scaleModeText.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);

            return card;
        }
    }
}
