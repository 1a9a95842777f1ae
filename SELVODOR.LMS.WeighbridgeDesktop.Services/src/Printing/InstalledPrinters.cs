using System.Drawing.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// The Windows print queues and their paper sizes. Elsewhere there is no spooler to read, so the
/// lists are empty; nothing here throws.
/// </summary>
public sealed class InstalledPrinters : IInstalledPrinters
{
    public IReadOnlyList<string> GetNames()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        catch { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> GetPaperSizes(string printerName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(printerName)) return Array.Empty<string>();
        try
        {
            return new PrinterSettings { PrinterName = printerName }.PaperSizes
                .Cast<PaperSize>().Select(p => p.PaperName).ToList();
        }
        catch { return Array.Empty<string>(); }
    }
}
