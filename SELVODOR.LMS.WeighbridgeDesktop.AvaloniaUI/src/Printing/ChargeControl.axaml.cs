/*
 * Avalonia user control that calls SlipLogo.Render each time its data context changes.
 */
using Avalonia.Controls;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

public partial class ChargeControl : UserControl
{
    public ChargeControl()
    {
        InitializeComponent();
        // Subscribed after InitializeComponent, so the loaded markup exists before any render
        // runs.
        DataContextChanged += (_, _) => SlipLogo.Render(this, "LogoImage", "CompanyFallback");
    }
}
