/*
 * Computes the UI zoom factor from the window size against a 1920x1080 canvas, times an operator
 * percent.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>Design canvas and scale-to-fit math for the weighbridge UI.</summary>
public static class UiScale
{
    public const double DesignWidth = 1920;
    public const double DesignHeight = 1080;
    public const double MinFactor = 0.5;
    public const double MaxFactor = 2;
    public const int MinPercent = 50;
    public const int MaxPercent = 150;
    public const int DefaultPercent = 100;

    /// <summary>
    /// Zero or negative means unset and gives 100; other values clamp to 50–150.
    /// </summary>
    public static int ClampPercent(int scalePercent) =>
        scalePercent > 0
            ? Math.Clamp(scalePercent, MinPercent, MaxPercent)
            : DefaultPercent;

    public static double FactorFor(double clientWidth, double clientHeight, int scalePercent)
    {
        var manualFactor = ClampPercent(scalePercent) / 100.0;
        if (clientWidth <= 0 || clientHeight <= 0)
        {
            return manualFactor;
        }

        // The smaller side ratio is clamped to 0.5–2, multiplied by the manual factor and capped
        // at 2: 960x1080 at 150% gives 0.5 × 1.5 = 0.75.
        return Math.Min(Math.Clamp(Math.Min(clientWidth / DesignWidth, clientHeight / DesignHeight), MinFactor, MaxFactor) * manualFactor, MaxFactor);
    }
}
