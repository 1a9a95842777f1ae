using System.Globalization;
using System.Text.RegularExpressions;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

public sealed class SmaScaleProtocolParser : IScaleProtocolParser
{
    /// <summary>
    /// Status is one of space, Z, O, U, E or I; an optional range digit follows, then mode G, T or
    /// N, then motion 'M' or space. The sign may be separated from the digits by spaces.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^(?<status>[ ZOUEI]?)\s*(?<range>\d)?(?<mode>[GTN])(?<motion>[M ]?)\s*(?<value>[+-]?\s*\d+(?:\.\d+)?)\s*(?<unit>[A-Za-z]{1,3})\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <returns>Weight value, or null if unparseable.</returns>
    public decimal? TryParse(string rawFrame)
    {
        return Read(rawFrame)?.Kilograms;
    }

    /// <returns>True if stable (motion flag is not 'M'), false if motion detected (motion flag = 'M'), null if unparseable.</returns>
    public bool? TryParseStability(string rawFrame)
    {
        return Read(rawFrame)?.IsStable;
    }

    private static Reading? Read(string rawFrame)
    {
        // Only leading line breaks are dropped; a leading space is the status field and must stay.
        var match = Pattern.Match((rawFrame ?? string.Empty).TrimStart('\n', '\r'));
        if (!match.Success)
        {
            return null;
        }

        // Status codes O, U, E and I carry no usable weight.
        if (match.Groups["status"].Value is "O" or "U" or "E" or "I")
        {
            return null;
        }

        // Spaces between the sign and the digits are removed first, so "- 12.5" parses as -12.5.
        if (!decimal.TryParse(
            match.Groups["value"].Value.Replace(" ", string.Empty),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount))
        {
            return null;
        }

        // The unit is required here, and an unknown one gives no reading.
        var factor = ScaleUnits.ToKilograms(match.Groups["unit"].Value);
        if (factor is null)
        {
            return null;
        }

        var isStable = match.Groups["motion"].Value != "M";
        return new Reading(amount * factor.Value, isStable);
    }

    private readonly record struct Reading(decimal Kilograms, bool IsStable);
}
