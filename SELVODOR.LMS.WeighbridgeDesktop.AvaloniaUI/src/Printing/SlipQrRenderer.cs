/*
 * Encodes a payload as a medium error-correction QR code and puts it, with its quiet zone, into a
 * named Image, using whole pixels per module from SlipQr so the raster fits the box at the preview
 * DPI.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

/// <summary>QR raster with quiet zone for the slip layouts, scaled to whole pixels per module to fill the scan box.</summary>
internal static class SlipQrRenderer
{
    public static void Render(UserControl control, string imageName, string payload, double boxDip)
    {
        var image = control.FindControl<Image>(imageName);
        if (image is null)
            return;
        image.Source = null;
        if (string.IsNullOrWhiteSpace(payload))
            return;
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, false, false);
            // Converts the box from DIPs to device pixels, so 90 DIP at 200 DPI gives 187.5 px.
            var targetDevicePx = boxDip * (SlipQr.RenderDpi / 96.0);
            var pixelsPerModule = SlipQr.PixelsPerModule(data.ModuleMatrix.Count, targetDevicePx);
            var raster = new PngByteQRCode(data).GetGraphic(pixelsPerModule, drawQuietZones: true);
            using var ms = new MemoryStream(raster);
            image.Source = new Bitmap(ms);
        }
        catch
        {
            // A payload that fails to encode leaves the image empty.
            image.Source = null;
        }
    }
}
