namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>Font names available on this station, for the printer UI's Font family.</summary>
public interface IInstalledFonts
{
    /// <summary>
    /// Fills the printer Font family choices.
    /// </summary>
    IReadOnlyList<string> GetNames();
}
