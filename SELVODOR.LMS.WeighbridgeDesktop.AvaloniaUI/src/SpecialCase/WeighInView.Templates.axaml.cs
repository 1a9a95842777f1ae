/*
 * Builds in code the control template for a card-style ContentControl and a small data template
 * that shows a bridge name. The card template is a white rounded border with a header row and,
 * below it, a presenter for the control's own Content. The header holds a round badge showing the
 * control's Tag and a green check dot that starts hidden. The parts named Card, Badge, BadgeText
 * and CheckDot are registered in the template's name scope, so they can be looked up by those
 * names once the template is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.SpecialCase;

public partial class WeighInView : UserControl
{
    // ── Resources ─────────────────────────────────────────────────────────────

    private static readonly BoolToBrushConverter BoolToBrush = new();

    /// <summary>
    /// The lambda runs each time the template is applied, so every ContentControl using it gets its
    /// own new visual tree and name scope; the templated-parent argument is ignored.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> CaptureCardTemplate =
        new((_, scope) => BuildCaptureCard(scope));

    /// <summary>
    /// The item argument is ignored; the TextBlock reads BridgeName through its DataContext binding
    /// instead.
    /// </summary>
    private static readonly FuncDataTemplate<object> BridgeNameTemplate =
        new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("BridgeName")
        });

    // ── Templates ─────────────────────────────────────────────────────────────

    private static Control BuildCaptureCard(INameScope scope)
    {
        // Rows "Auto,10,Auto" put the header in row 0, a fixed 10-pixel gap in row 1 and the
        // content in row 2. RegisterInNameScope returns the same control, so it can be chained in
        // the initializer.
        return new Border
        {
            Name            = "Card",
            Background      = Brushes.White,
            BorderBrush     = Brush.Parse("#E5E7EB"),
            BorderThickness = new Thickness(1.5),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(14),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,10,Auto"),
                Children =
                {
                    new Grid
                    {
                        // Columns "Auto,*,Auto" place the badge at the left, let the empty star
                        // column take the spare width, and push the check dot to the right edge.
                        [Grid.RowProperty] = 0,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            new Border
                            {
                                // A corner radius of half the size (19 for 38, and 10 for the
                                // 20-pixel dot) turns the square border into a circle. The badge
                                // text is bound to the control's Tag, so whatever Tag is set shows
                                // inside the circle. The dot's check mark TextBlock is not
                                // registered, so it cannot be found by name.
                                Name                 = "Badge",
                                [Grid.ColumnProperty] = 0,
                                Width                = 38d,
                                Height               = 38d,
                                CornerRadius         = new CornerRadius(19),
                                Background           = Brush.Parse("#E5E7EB"),
                                Child = new TextBlock
                                {
                                    Name                = "BadgeText",
                                    [!TextBlock.TextProperty] = new TemplateBinding(Control.TagProperty),
                                    FontSize            = 18d,
                                    FontWeight          = FontWeight.Bold,
                                    Foreground          = Brush.Parse("#6B7280"),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment   = VerticalAlignment.Center
                                }.RegisterInNameScope(scope)
                            }.RegisterInNameScope(scope),
                            new Border
                            {
                                Name                 = "CheckDot",
                                [Grid.ColumnProperty] = 2,
                                Width                = 20d,
                                Height               = 20d,
                                CornerRadius         = new CornerRadius(10),
                                Background           = Brush.Parse("#10B981"),
                                VerticalAlignment    = VerticalAlignment.Top,
                                IsVisible            = false,
                                Child = new TextBlock
                                {
                                    Text                = "✓",
                                    FontSize            = 11d,
                                    FontWeight          = FontWeight.Bold,
                                    Foreground          = Brushes.White,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment   = VerticalAlignment.Center
                                }
                            }.RegisterInNameScope(scope)
                        }
                    },
                    new ContentPresenter
                    {
                        [Grid.RowProperty] = 2,
                        [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment   = VerticalAlignment.Top
                    }
                }
            }
        }.RegisterInNameScope(scope);
    }
}
