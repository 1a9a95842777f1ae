namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Windows printers and paper (form) sizes visible on this station, for the printer setup UI.
/// </summary>
public interface IInstalledPrinters
{
    /// <summary>Every printer queue name Windows knows.</summary>
    IReadOnlyList<string> GetNames();

    /// <summary>Paper size names the named queue supports.</summary>
    IReadOnlyList<string> GetPaperSizes(string printerName);
}
