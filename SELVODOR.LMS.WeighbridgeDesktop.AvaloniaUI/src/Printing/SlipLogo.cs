/*
 * Loads the logo PNG bytes from the control's WeighmentSlipData into a named Image and, when a
 * fallback TextBlock name is given, shows that text only while no logo bitmap is set.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

internal static class SlipLogo
{
    public static void Render(UserControl control, string imageName, string? fallbackTextName = null)
    {
        var image = control.FindControl<Image>(imageName);
        if (image is null)
            return;
        // Cleared first so a missing, empty or undecodable logo leaves no earlier bitmap behind.
        image.Source = null;
        if (control.DataContext is WeighmentSlipData data && data.LogoPng.Length > 0)
        {
            try
            {
                using var ms = new MemoryStream(data.LogoPng);
                image.Source = new Bitmap(ms);
            }
            catch
            {
                // Bytes that fail to decode count as no logo.
                image.Source = null;
            }
        }

        if (fallbackTextName is null)
            return;
        var fallback = control.FindControl<TextBlock>(fallbackTextName);
        if (fallback is not null)
            fallback.IsVisible = image.Source is null;
    }
}
