/*
 * Builds a printable delivery note view whose logo and barcode images are re-rendered every time
 * its data context changes.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

public partial class DeliveryNoteControl : UserControl
{
    public DeliveryNoteControl()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            SlipLogo.Render(this, "LogoImage");
            SlipBarcode.Render(this, "BarcodeImage");
        };
    }
}
