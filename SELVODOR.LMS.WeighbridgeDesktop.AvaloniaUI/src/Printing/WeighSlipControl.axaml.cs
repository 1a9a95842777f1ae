/*
 * Whenever the bound data changes, this slip view redraws a QR code for the weighing number into
 * the QrImage control and passes its LogoImage name to SlipLogo.Render.
 */
using System.IO;
using Avalonia.Controls;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using QRCoder;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

public partial class WeighSlipControl : UserControl
{
    public WeighSlipControl()
    {
        InitializeComponent();
        // Both renders rerun on every data context change, so they follow the current slip.
        DataContextChanged += (_, _) =>
        {
            RenderQr();
            SlipLogo.Render(this, nameof(LogoImage));
        };
    }

    private void RenderQr()
    {
        var qrImage = this.FindControl<Image?>("QrImage");
        if (qrImage is null) return;

        // Cleared first so a previous slip's code never remains when the new weighing number is
        // blank.
        qrImage.Source = null;
        if (DataContext is not WeighmentSlipData data
            || string.IsNullOrWhiteSpace(data.WeighingNumber))
        {
            return;
        }

        try
        {
            using var generator = new QRCodeGenerator();
            using var qrData = generator.CreateQrCode(data.WeighingNumber, QRCodeGenerator.ECCLevel.M);
            // The scale per module comes from the matrix size and the box size.
            var pixelsPerModule = SlipQr.PixelsPerModule(qrData.ModuleMatrix.Count, SlipQr.BoxDevicePx);
            var bytes = new PngByteQRCode(qrData).GetGraphic(pixelsPerModule: pixelsPerModule, drawQuietZones: true);
            using var stream = new MemoryStream(bytes);
            qrImage.Source = new global::Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch
        {
            // Any failure leaves the image empty instead of throwing.
            qrImage.Source = null;
        }
    }
}
