using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;

public partial class WeighingServiceView
{
    private static BoolToBrushConverter CreateBoolToBrushConverter() => new BoolToBrushConverter();

    private static FuncControlTemplate CreateCardTemplate() =>
        new FuncControlTemplate((owner, scope) =>
        {
            var card = new Border
            {
                Name = "Card",
                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFFE5E7EB),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12)
            };
            scope.Register("Card", card);

            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,8,Auto")
            };
            card.Child = layout;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var badge = new Border
            {
                Name = "Badge",
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = new ImmutableSolidColorBrush(0xFFE5E7EB)
            };
            scope.Register("Badge", badge);
            Grid.SetColumn(badge, 0);
            header.Children.Add(badge);

            var badgeText = new TextBlock
            {
                Name = "BadgeText",
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF6B7280),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            scope.Register("BadgeText", badgeText);
            badgeText.Bind(TextBlock.TextProperty, new TemplateBinding(Control.TagProperty), BindingPriority.Template);
            badge.Child = badgeText;

            var checkDot = new Border
            {
                Name = "CheckDot",
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                Background = new ImmutableSolidColorBrush(0xFF10B981),
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = false
            };
            scope.Register("CheckDot", checkDot);
            Grid.SetColumn(checkDot, 2);
            header.Children.Add(checkDot);

            checkDot.Child = new TextBlock
            {
                Text = "✓",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var presenter = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(presenter, 2);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            layout.Children.Add(presenter);

            return card;
        });

    private static FuncControlTemplate CreateUnderlineTabTemplate() =>
        new FuncControlTemplate((owner, scope) =>
        {
            var border = new Border
            {
                Name = "Bd",
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0, 0, 0, 2)
            };
            scope.Register("Bd", border);
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);

            var presenter = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            border.Child = presenter;

            return border;
        });

    private static FuncDataTemplate<object> CreateBridgeNameTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("BridgeName"));
            return text;
        });

    private static FuncDataTemplate<object> CreateDisplayTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Display"));
            return text;
        });

    private static FuncDataTemplate<object> CreatePrintButtonTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                Content = "Print"
            };
            button.Classes.Add("outline");
            button.Bind(Button.CommandProperty, new Binding("DataContext.ReprintCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(DataGrid)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Padding = new Thickness(8, 3, 8, 3);
            button.FontSize = 11;
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            return button;
        });
}
