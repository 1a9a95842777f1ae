/*
 * Builds this view's resource dictionary in code before the markup loads, registering two
 * converters, four solid brushes and two data templates under string keys. The bridge template
 * shows an item's BridgeName as text. The kind badge template puts two coloured badges in one
 * panel, each bound to the item's Kind and shown only when the shared enum-equals converter
 * matches its phase name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.SpecialCase
{
    public partial class WeighOutView : UserControl
    {
        public WeighOutView()
        {
            // Resources are added before InitializeComponent so the keys already exist when the
            // loaded markup looks them up; in the other order, lookups made during loading could
            // miss them.
            AddResources();
            InitializeComponent();
        }

        private void AddResources()
        {
            // One converter instance is stored under EnumEquals and also captured by the badge
            // template, so both uses share it.
            var enumEquals = new EnumEqualsConverter();

            Resources["BoolToBrush"] = new BoolToBrushConverter();
            Resources["EnumEquals"] = enumEquals;
            Resources["SuccessBackground"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFF0FDF4) };
            Resources["WarningBackground"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFFFBEB) };
            Resources["ErrorBackground"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFEF2F2) };
            Resources["AccentBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFF59E0B) };
            // Each template ignores its arguments and builds a new control for every item, and the
            // bindings read that item through the DataContext.
            Resources["BridgeItemTemplate"] = new FuncDataTemplate<object>((_, _) => CreateBridgeItem());
            Resources["KindBadgeTemplate"] = new FuncDataTemplate<object>((_, _) => CreateKindBadge(enumEquals));
        }

        private static Control CreateBridgeItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("BridgeName"));
            return text;
        }

        private static Control CreateKindBadge(IValueConverter enumEquals)
        {
            var panel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A Panel stacks both badges in the same spot, so which one appears is decided only by
            // its visibility binding.
            panel.Children.Add(CreateBadge(enumEquals, "Phase1", 0xFFDBEAFE, 0xFF1D4ED8));
            panel.Children.Add(CreateBadge(enumEquals, "Phase2", 0xFFD1FAE5, 0xFF065F46));
            return panel;
        }

        private static Border CreateBadge(IValueConverter enumEquals, string phase, uint background, uint foreground)
        {
            var text = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(foreground)
            };
            text.Bind(TextBlock.TextProperty, new Binding("Kind"));

            var border = new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 2, 5, 2),
                Background = new ImmutableSolidColorBrush(background),
                Child = text
            };
            // Kind passes through the converter with this badge's phase string as the parameter,
            // so the badge is visible only when the converter returns true for that phase.
            border.Bind(Visual.IsVisibleProperty, new Binding("Kind")
            {
                Converter = enumEquals,
                ConverterParameter = phase
            });
            return border;
        }
    }
}
