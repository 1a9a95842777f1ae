using System;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

/// <summary>Shared scan-box and pixel sizing for report-grade thermal QR (all slip formats).</summary>
public static class SlipQr
{
    public const double BoxDip = 90.0;

    /// <summary>Avalonia DPI used when rendering the preview → 1 DIP ≈ 2.0833 device px.</summary>
    public const double RenderDpi = 200.0;

    /// <summary>
    /// 90 DIP at 200 DPI gives 90 × 200 / 96 = 187.5 device pixels.
    /// </summary>
    public static double BoxDevicePx => BoxDip * RenderDpi / 96.0;

    /// <summary>Integer pixels per QR module so the bitmap lands on the target device-pixel box (nearest-neighbour upscale, no crop).</summary>
    public static int PixelsPerModule(int moduleCount, double targetDevicePx)
    {
        // An empty matrix returns 1 rather than dividing by zero.
        if (moduleCount <= 0)
            return 1;
        // Rounds to the nearest whole module size, so a 25-module matrix on 187.5 px gives 8 px
        // per module.
        return Math.Max(1, (int)Math.Round(targetDevicePx / moduleCount));
    }
}
