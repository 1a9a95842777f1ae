using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using Microsoft.Extensions.Logging;
using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// <para>
/// Writes a slip as a plain-text file instead of sending it to a printer, so the slip ends up
/// somewhere visible (a shared folder, an inbox someone else prints from).
/// </para>
/// <para>
/// The folder comes from <see cref="PrinterConfig.SaveToFilePath"/>; when that is blank it falls
/// back to a folder under the user's AppData — never the process working directory. Each slip is
/// one <c>.txt</c> file named after the document and weighing number, so the office can tell them
/// apart at a glance.
/// </para>
/// </summary>
public sealed class SaveToFilePrinter : IPrinter
{
    /// <summary>Default folder when the printer config has no path — created on first use.</summary>
    private static readonly string DefaultOutputPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELVODOR.LMS.WeighbridgeDesktop", "PrintOutput");

    private readonly PrinterConfig _config;
    private readonly ILogger<SaveToFilePrinter> _logger;

    public SaveToFilePrinter(PrinterConfig config, ILogger<SaveToFilePrinter> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
    {
        // A blank path falls back to the AppData folder. CreateDirectory does nothing when the
        // folder already exists.
        var outputPath = string.IsNullOrWhiteSpace(_config.SaveToFilePath) ? DefaultOutputPath : _config.SaveToFilePath;
        Directory.CreateDirectory(outputPath);

        // Slashes are replaced because the weighing number can contain them and would otherwise
        // create subfolders or break the path. The seconds-level stamp keeps names unique only if
        // two saves of the same slip are at least a second apart; otherwise the later one
        // overwrites the earlier.
        var fileName = $"{docType}_{data.WeighingNumber}_{data.PrintedAt:yyyyMMdd_HHmmss}.txt"
            .Replace("/", "-")
            .Replace("\\", "-");
        var filePath = Path.Combine(outputPath, fileName);

        var content = BuildTextSlip(data, docType);
        // Cancellation can stop the write part-way; the file name is already fixed by then.
        await File.WriteAllTextAsync(filePath, content, Encoding.UTF8, ct);
        _logger.LogInformation("SaveToFilePrinter [{Id}]: saved {DocType} slip → {Path}",
            _config.PrinterId, docType, filePath);
    }

    /// <summary>Plain-text slip width: the receipt layout of <see cref="EscPosBuilder"/> at 60 columns.</summary>
    private const int TextWidth = 60;

    private static string BuildTextSlip(WeighmentSlipData d, PrintDocType docType) =>
        EscPosBuilder.Layout(d, docType, TextWidth);
}
