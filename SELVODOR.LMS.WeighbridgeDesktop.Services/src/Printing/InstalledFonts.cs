/*
 * Reads font family names from System.Drawing's InstalledFontCollection; the OS check comes first,
 * so that Windows-only API is never reached on other systems.
 */
using System.Drawing.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>The font families Windows has installed; empty elsewhere, and never throws.</summary>
public sealed class InstalledFonts : IInstalledFonts
{
    public IReadOnlyList<string> GetNames()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try
        {
            using var fonts = new InstalledFontCollection();
            // ToList copies the names before the collection is disposed.
            return fonts.Families.Select(f => f.Name).ToList();
        }
        catch { return Array.Empty<string>(); }
    }
}
