namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum PrinterType
{
    EscPosThermal,
    DotMatrix,
    Standard,
    SaveToFile
}

/// <summary>Named font size presets. Normal (100%) is the compact receipt.</summary>
public enum PrintTextSize
{
    Normal,  // 100% — compact receipt
    Tall,    // Thermal: 150%; Rendered: 125%
    Large    // Thermal: 200%; Rendered: 150%
}

/// <summary>Render the designed PNG as-is, or text lines without the PNG background.</summary>
public enum PrintRenderMode
{
    Image,   // Designed PNG template (default).
    Text     // Text lines only.
}

/// <summary>
/// Named font size presets. Exact percent can still be stored under <see cref="PrinterConfig.TextSizePercent"/>.
/// </summary>
public static class PrintTextScale
{
    /// <summary>
    /// Percent range used by every clamp here; inputs outside 100–200 are pulled to the nearest
    /// bound.
    /// </summary>
    public const int MinPercent = 100;
    public const int MaxPercent = 200;

    private const int ThermalTallPercent = 150;
    private const int ThermalLargePercent = 200;

    /// <summary>Rendered PNG: Tall sits below Large on the scale.</summary>
    private const int RenderedTallPercent = 125;

    private const int RenderedLargePercent = 150;

    public static int Clamp(int percent) =>
        Math.Clamp(percent, MinPercent, MaxPercent);

    /// <summary>Suggested slider stops.</summary>
    public static IReadOnlyList<int> Options { get; } =
        [MinPercent, 110, 120, RenderedTallPercent, 130, 140, RenderedLargePercent, 160, 170, 175, 180, 190, MaxPercent];

    public static int NearestOption(int percent)
    {
        var wanted = Clamp(percent);
        // MinBy returns the first stop on a tie, so 115 snaps to 110, not 120.
        return Options.MinBy(option => Math.Abs(option - wanted));
    }

    /// <summary>
    /// A stored exact percent wins over the named size, clamped to 100–200; e.g. 250 becomes 200.
    /// </summary>
    public static int PercentOf(PrinterConfig config) =>
        config.TextSizePercent is { } custom
            ? Clamp(custom)
            : FromNamedSize(config.Type, config.TextSize);

    /// <summary>
    /// Thermal and rendered printers map the same name to different percents: Tall is 150 vs 125,
    /// Large is 200 vs 150.
    /// </summary>
    public static int FromNamedSize(PrinterType type, PrintTextSize size)
    {
        var thermal = type == PrinterType.EscPosThermal;
        return size switch
        {
            PrintTextSize.Tall => thermal ? ThermalTallPercent : RenderedTallPercent,
            PrintTextSize.Large => thermal ? ThermalLargePercent : RenderedLargePercent,
            _ => MinPercent
        };
    }

    /// <summary>
    /// Maps a percent back to the nearest name using rounded midpoints between presets.
    /// </summary>
    public static PrintTextSize NamedSizeFor(PrinterType type, int percent)
    {
        var thermal = type == PrinterType.EscPosThermal;
        var normalized = Clamp(percent);
        var tall = thermal ? ThermalTallPercent : RenderedTallPercent;
        var large = thermal ? ThermalLargePercent : RenderedLargePercent;

        // Thermal midpoint is (150+200+1)/2 = 175, so 175 gives Large and 174 gives Tall; rendered
        // midpoint is 138.
        if (normalized >= (tall + large + 1) / 2)
        {
            return PrintTextSize.Large;
        }

        // Thermal midpoint is (100+150+1)/2 = 125; rendered is (100+125+1)/2 = 113.
        if (normalized >= (MinPercent + tall + 1) / 2)
        {
            return PrintTextSize.Tall;
        }

        return PrintTextSize.Normal;
    }
}

public enum PrinterConnection
{
    Network,        // raw socket: Ip:Port
    WindowsSpooler  // installed Windows printer by name: SpoolerName
}

/// <summary>A slip's font weight. AsDesigned is the default.</summary>
public enum PrintFontWeight
{
    AsDesigned,
    Bold,
    Bolder
}

/// <summary>A slip's paper shape. Auto follows the chosen paper size.</summary>
public enum PrintOrientation
{
    Auto,       // follow the selected paper aspect ratio — the default
    Portrait,   // tall (height > width)
    Landscape   // wide (width > height)
}

/// <summary>
/// A printer linked to this station. <c>PrinterId</c> is a stable, human-set key (e.g. OFF-CO-01) that
/// <see cref="PrintOutput"/> references.
/// </summary>
public sealed class PrinterConfig
{
    public string PrinterId { get; set; } = string.Empty;
    public PrinterType Type { get; set; } = PrinterType.EscPosThermal;
    public PrinterConnection Connection { get; set; } = PrinterConnection.Network;
    /// <summary>
    /// Ip and Port apply to Network connection; SpoolerName applies to WindowsSpooler.
    /// </summary>
    public string Ip { get; set; } = string.Empty;
    public int Port { get; set; } = 9100;
    public int PaperWidthMm { get; set; } = 80;
    /// <summary>
    /// Default is Tall, so a new printer prints at 150% on thermal and 125% on others unless
    /// TextSizePercent is set.
    /// </summary>
    public PrintTextSize TextSize { get; set; } = PrintTextSize.Tall;
    /// <summary>Exact font percent (100–200). Null = derive from <see cref="TextSize"/>.</summary>
    public int? TextSizePercent { get; set; }
    /// <summary>Margin between the left paper edge and printed content.</summary>
    public int LeftMarginMm { get; set; }
    /// <summary>Margin between the top paper edge and printed content.</summary>
    public int TopMarginMm { get; set; }
    public PrintFontWeight FontWeight { get; set; } = PrintFontWeight.AsDesigned;
    /// <summary>Installed font family name.</summary>
    public string FontFamily { get; set; } = string.Empty;
    /// <summary>Portrait / landscape / auto.</summary>
    public PrintOrientation Orientation { get; set; } = PrintOrientation.Auto;
    public string PaperName { get; set; } = string.Empty;
    public string SpoolerName { get; set; } = string.Empty;

    /// <summary>Target file when Type is <see cref="PrinterType.SaveToFile"/>.</summary>
    public string SaveToFilePath { get; set; } = string.Empty;

    public PrintRenderMode RenderMode { get; set; } = PrintRenderMode.Image;
}
