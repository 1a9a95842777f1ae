/*
 * User control that, each time its data context changes, redraws the slip logo and a QR image from
 * the slip's encrypted weighing number, then hides the QR image if it ended up with no source.
 */
using Avalonia.Controls;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

/// <summary>
/// Blok marketing + QR loyalty (renders dari <see cref="WeighmentSlipData.QrEncryptedWeighingNo"/>).
/// </summary>
public partial class LoyaltyQrControl : UserControl
{
    /// <summary>
    /// QR box size handed to the QR renderer on every redraw.
    /// </summary>
    private const double QrBoxDip = 170.0;

    public LoyaltyQrControl()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            SlipLogo.Render(this, nameof(LogoImage), nameof(CompanyFallback));
            // This is null when the data context is not slip data, and that null is still passed
            // to the renderer.
            var encryptedWeighingNo = (DataContext as WeighmentSlipData)?.QrEncryptedWeighingNo;
            SlipQrRenderer.Render(this, nameof(QrImage), encryptedWeighingNo, QrBoxDip);

            // If rendering left the image Source null, the image is hidden so that no empty box
            // shows.
            if (this.FindControl<Image>("QrImage") is { } qr)
                qr.IsVisible = qr.Source != null;
        };
    }
}
