/*
 * Draws the slip's weighing number as a Code 128 barcode bitmap into a named Image on the given
 * control. Code128.Encode supplies module widths that alternate dark and light, starting with
 * dark. Each width becomes a rectangle scaled by ModulePx.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

internal static class SlipBarcode
{
    // The barcode is drawn at 96 DPI: 2 px per module and a 60 px bar height.
    private const int ModulePx = 2;
    private const int HeightPx = 60;

    public static void Render(UserControl control, string imageName)
    {
        var image = control.FindControl<Image>(imageName);
        if (image is null)
        {
            return;
        }

        // The image is cleared first, so a missing context or an empty encoding leaves no stale
        // barcode.
        image.Source = null;
        if (control.DataContext is not WeighmentSlipData data)
        {
            return;
        }

        var modules = Code128.Encode(data.WeighingNumber);
        if (modules.Count == 0)
        {
            return;
        }

        // Width is the sum of the module widths times 2. For example, widths summing to 50 give
        // 100 px.
        var width = modules.Sum() * ModulePx;
        var bitmap = new RenderTargetBitmap(
            new PixelSize(width, HeightPx), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            // The white background makes light modules show as gaps, so only dark modules are
            // drawn.
            context.FillRectangle(Brushes.White, new Rect(0, 0, width, HeightPx));
            var x = 0;
            var dark = true;
            foreach (var module in modules)
            {
                var moduleWidth = module * ModulePx;
                if (dark)
                {
                    context.FillRectangle(Brushes.Black, new Rect(x, 0, moduleWidth, HeightPx));
                }

                // x advances past light modules too, which keeps each bar at its correct offset.
                x += moduleWidth;
                dark = !dark;
            }
        }

        image.Source = bitmap;
    }
}
