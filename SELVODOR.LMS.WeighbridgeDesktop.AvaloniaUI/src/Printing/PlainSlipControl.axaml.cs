using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

/// <summary>
/// A monospace, fixed-width rendering of a slip: optional logo header above the
/// plain slip text. <see cref="FitToWidth"/> scales the font so a full-width
/// line spans the panel width, keeping the Courier columns aligned.
/// </summary>
public partial class PlainSlipControl : UserControl
{
    /// <summary>
    /// Advance width of Courier New as a fraction of the font size (em).
    /// </summary>
    private const double CourierAdvanceEm = 0.6;
    /// <summary>
    /// Must match the StackPanel's left and right margins in the XAML, or full-width lines will not
    /// fit.
    /// </summary>
    private const double PanelMarginDip = 20;     // StackPanel Margin: 10 px each side
    private const double MinFontSize = 5;
    private const double MaxFontSize = 16;

    private int _charsPerLine = 48;

    public PlainSlipControl()
    {
        InitializeComponent();
        // The logo is rendered again whenever the data context changes.
        DataContextChanged += (_, _) => RenderLogo();
    }

    public void SetSlipText(string text, int charsPerLine)
    {
        // Kept at least 1 so the font-size division in FitToWidth never divides by zero.
        _charsPerLine = Math.Max(charsPerLine, 1);
        var tb = this.FindControl<TextBlock>("SlipText");
        if (tb != null) tb.Text = text;
        RenderLogo();
    }

    /// <summary>Sizes the mono font so a full-width line fills the panel.</summary>
    public void FitToWidth(double widthDip)
    {
        var tb = this.FindControl<TextBlock>("SlipText");
        if (tb == null) return;
        // With a width of 302, 282 is available; 48 characters at 0.6 em give 282 / 28.8 ≈ 9.8 pt.
        // A width at or below the margins leaves the font size unchanged.
        var available = widthDip - PanelMarginDip;
        if (available <= 0) return;
        tb.FontFamily = new FontFamily("Courier New");
        // Kept between the minimum and maximum sizes.
        tb.FontSize = Math.Clamp(available / (_charsPerLine * CourierAdvanceEm),
            MinFontSize, MaxFontSize);
    }

    private void RenderLogo()
    {
        SlipLogo.Render(this, "LogoImage", null);
        // Hiding the image when it has no source also drops its bottom margin, so the text starts
        // at the top.
        var img = this.FindControl<Image>("LogoImage");
        if (img != null)
            img.IsVisible = img.Source != null;
    }
}
