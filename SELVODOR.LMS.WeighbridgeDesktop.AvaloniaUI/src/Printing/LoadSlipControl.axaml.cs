using System.IO;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

// Load slip - the control fills the logo and both QR images in code whenever
// the DataContext changes: one QR carries the Weighing No, the other the
// encrypted Weighing No for the window time scan.
public partial class LoadSlipControl : UserControl
{
    public LoadSlipControl()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            var data = DataContext as WeighmentSlipData;
            RenderQr("QrImage", data?.WeighingNumber);
            RenderQr("WindowTimeQrImage", data?.QrEncryptedWeighingNo);
            SlipLogo.Render(this, "LogoImage", null);
        };
    }

    private void RenderQr(string imageName, string? payload)
    {
        var image = this.FindControl<Image>(imageName);
        if (image is null) return;
        image.Source = null;
        if (string.IsNullOrWhiteSpace(payload)) return;
        try
        {
            using var generator = new QRCodeGenerator();
            using var qrData = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            // Pixels per module are sized to the module count so the bitmap fits the XAML box; an
            // error-correction level change alters the count.
            var pixelsPerModule = SlipQr.PixelsPerModule(qrData.ModuleMatrix.Count, SlipQr.BoxDevicePx);
            var png = new PngByteQRCode(qrData).GetGraphic(pixelsPerModule);
            using var stream = new MemoryStream(png);
            image.Source = new Bitmap(stream);
        }
        catch
        {
            image.Source = null;
        }
    }
}
