namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

using System.Linq;

/// <summary>
/// Central place for any future normalization. Today it keeps only letters and digits
/// and uppercases them.
/// </summary>
public static class PlateMatch
{
    /// <summary>
    /// Normalises a licence plate for comparison.
    /// </summary>
    /// <remarks>
    /// Filters the string's UTF-16 code units with the <b>char</b> overload of
    /// <c>IsLetterOrDigit</c>.
    /// </remarks>
    public static string Normalize(string? plate) =>
        new string((plate ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// True only when both plates normalise to the same non-empty value. An empty
    /// normalised pair never matches, so a truck with no stored plate always
    /// mismatches a recognised one and surfaces the bypass dialog rather than
    /// silently passing.
    /// </summary>
    public static bool AreEqual(string? a, string? b)
    {
        // Checking the first plate for empty is enough, because equality then implies the second
        // one is non-empty too. Two blank or punctuation-only plates therefore never match.
        var na = Normalize(a);
        return na.Length > 0 && na == Normalize(b);
    }
}
