/*
 * Builds in code the control templates and the site card used by the login window, plus the
 * picker-to-login transition. Each of the four static chrome templates creates a Border named
 * "Bd", binds its background (and in some cases border or padding) to the templated control, and
 * hosts a centered presenter from CreateCenteredPresenter. SiteCardTemplate creates a card through
 * BuildSiteCard whose text comes from bindings on the item's data context and whose colours come
 * from window resources. TransitionFromPickerAsync fades the picker out and the login panel in,
 * closing the window on failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Converters;
using System;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;

public partial class LoginWindow : Window
{
    private static readonly ConnectionStateToBrushConverter ConnectionStateBrushConverter = new();

    // Rounded chrome (radius 8): background from the templated control, content centered.
    private static readonly FuncControlTemplate RoundedChromeTemplate = new((parent, scope) =>
    {
        var bd = new Border { Name = "Bd" };
        // Registering the border under "Bd" in the template name scope makes it findable by name;
        // all four templates use the same name.
        scope.Register("Bd", bd);
        // Template priority means a style setter or local value on the border itself outranks this
        // binding.
        bd.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        bd.CornerRadius = new CornerRadius(8);
        bd.Child = CreateCenteredPresenter();
        return bd;
    });

    // Rounded chrome (radius 8) that also takes the border brush and thickness from the templated control.
    private static readonly FuncControlTemplate OutlinedChromeTemplate = new((parent, scope) =>
    {
        var bd = new Border { Name = "Bd" };
        scope.Register("Bd", bd);
        bd.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        bd.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), BindingPriority.Template);
        bd.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), BindingPriority.Template);
        bd.CornerRadius = new CornerRadius(8);
        bd.Child = CreateCenteredPresenter();
        return bd;
    });

    // Smaller rounded chrome (radius 6).
    private static readonly FuncControlTemplate CompactChromeTemplate = new((parent, scope) =>
    {
        var bd = new Border { Name = "Bd" };
        scope.Register("Bd", bd);
        bd.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        bd.CornerRadius = new CornerRadius(6);
        bd.Child = CreateCenteredPresenter();
        return bd;
    });

    // Rounded chrome (radius 5) that takes its padding from the templated control.
    private static readonly FuncControlTemplate PaddedChromeTemplate = new((parent, scope) =>
    {
        var bd = new Border { Name = "Bd" };
        scope.Register("Bd", bd);
        bd.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        bd.CornerRadius = new CornerRadius(5);
        // Padding sits on the border, so the space is inside the rounded background and around the
        // centered presenter.
        bd.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        bd.Child = CreateCenteredPresenter();
        return bd;
    });

    /// <summary>
    /// Each read of this property returns a new template. The item argument is ignored because
    /// BuildSiteCard gets its data through bindings on the data context.
    /// </summary>
    private IDataTemplate SiteCardTemplate => new FuncDataTemplate<object>((_, _) => BuildSiteCard());

    private static ContentPresenter CreateCenteredPresenter()
    {
        var presenter = new ContentPresenter
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Forwards the templated control's Content into the presenter, at the same Template
        // priority as the border bindings.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        return presenter;
    }

    // Card for one site entry: title and subtitle on the left, status dot on the right.
    private Control BuildSiteCard()
    {
        // The uint is read as ARGB, so uint.MaxValue gives opaque white.
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(uint.MaxValue),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 8, 11, 8),
        };
        card.Classes.Add("card");

        // The star column gives the text all remaining width. The Auto column fits the dot: 10
        // wide plus margins of 8 and 2, which makes 20.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var text = new StackPanel();
        grid.Children.Add(text);
        Grid.SetColumn(text, 0);

        var title = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold };
        text.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // When the key is missing or is not a brush, no foreground is set and the inherited value
        // applies; the same holds for the subtitle and the dot.
        if (this.FindResource("TextPrimary") is IBrush primary)
            title.Foreground = primary;

        var subtitle = new TextBlock { FontSize = 11 };
        text.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        if (this.FindResource("TextSecondary") is IBrush secondary)
            subtitle.Foreground = secondary;
        subtitle.Margin = new Thickness(0, 1, 0, 0);

        var dot = new Ellipse();
        grid.Children.Add(dot);
        Grid.SetColumn(dot, 1);
        dot.Classes.Add("dot");
        dot.Width = 10;
        dot.Height = 10;
        if (this.FindResource("YellowPrimary") is IBrush yellow)
            dot.Fill = yellow;
        dot.VerticalAlignment = VerticalAlignment.Center;
        dot.Margin = new Thickness(8, 0, 2, 0);

        return card;
    }

    // Slides from the site picker to the login form; any failure closes the window.
    private async void TransitionFromPickerAsync()
    {
        try
        {
            await FadeOut(PickerPanel);
            PickerPanel.IsVisible = false;
            // Opacity is zeroed before the panel is shown so it does not flash fully opaque before
            // FadeIn starts.
            LoginPanel.Opacity = 0;
            LoginPanel.IsVisible = true;
            await FadeIn(LoginPanel);
            // Focus moves only after the fade completes, so typing begins in the username box.
            TxtUsername.Focus();
        }
        catch (Exception)
        {
            CloseWith(false);
        }
    }
}
