using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Maps the deployment's print emphasis + size options (<see cref="Config.PrintFontOptions"/>)
/// onto a concrete rendering transform. Both font length and font weight are configurable per
/// deployment, applied uniformly to the weighment slip and the pickup inventory report — never per
/// element. The default (Normal + Normal size) reproduces today's slip exactly.
///
/// Lives beside the renderer in Common so the mapping is unit-testable away from the WPF host. The
/// size factors are tuned against 58 mm continuous slip stock (~40 chars/row on a
/// monospace head) so Tall keeps rows within the printable width and Large stays a HEADER-only
/// emphasis — the caller enforces that, these stay advisory multipliers.
/// </summary>
public static class SlipTypography
{
    /// <summary>
    /// WPF <see cref="System.Windows.FontWeights"/> numeric values, spelled out here so the helper
    /// carries no WPF dependency and stays testable from the net10.0 test assembly.
    /// </summary>
    private const int Normal = 400, Bold = 700, Black = 900;

    /// <summary>
    /// Caps the operator-entered print margins to a sane bound so a typo can't push all content off
    /// the paper. 20 mm is well beyond any printable-area gap on common slip stock.
    /// </summary>
    public const int MaxMarginMm = 20;

    /// <summary>
    /// The font weight to actually render. <see cref="PrintFontWeight.Normal"/> keeps the designed
    /// weight untouched (today's behaviour). <see cref="PrintFontWeight.Bold"/> FLOORS the designed
    /// weight at Bold so a deployment can darken body text without making headings lighter.
    /// <see cref="PrintFontWeight.Bolder"/> lifts a Bold designed element to Black and a Normal one
    /// to Bold for maximum darkness.
    /// </summary>
    public static int WeightFor(int designed, PrintFontWeight boost) => boost switch
    {
        PrintFontWeight.Bold => Math.Max(designed, Bold),
        PrintFontWeight.Bolder => designed >= Bold ? Black : Bold,
        _ => designed,
    };

    /// <summary>
    /// The uniform linear scale for a size option (height and width multipliers are equal). Normal
    /// is the identity (1.0) so the default render is pixel-identical to the fixed-size original.
    /// </summary>
    public static double ScaleFor(PrintTextSize size) => size switch
    {
        PrintTextSize.Tall => 1.25,
        PrintTextSize.Large => 1.50,
        _ => 1.0,
    };

    /// <summary>
    /// The linear scale for a raw operator-entered percent (<see cref="PrintTextScale"/>), used by the
    /// admin editor's live preview: 100 → 1.0 (identity), 90 → 0.9, 150 → 1.5. Clamped via
    /// <see cref="PrintTextScale.Clamp"/> so a stray value can't collapse or overflow the preview.
    /// </summary>
    public static double ScaleFor(int percent) => PrintTextScale.Clamp(percent) / 100.0;

    /// <summary>
    /// The inset, in device pixels, for a content margin set at <paramref name="marginMm"/> mm on a
    /// printer of <paramref name="dpi"/>. The operator(s) enter the margin in millimetres (matching the
    /// settings UI); the printer bitmap is raster at an arbitrary DPI, so the pixel inset is derived
    /// here. Clamped to <see cref="MaxMarginMm"/> (a typo can't push content off-paper) and floored at
    /// zero (never negative). 5 mm at 203 dpi ≈ 40 px.
    /// </summary>
    public static int MarginPixels(int marginMm, double dpi) =>
        (int)Math.Round(Math.Clamp(marginMm, 0, MaxMarginMm) / 25.4 * dpi);
}
