/*
 * Parses one MT-SICS weight line into kilograms and a stability flag. Both public methods run the
 * same private Read, so each call parses the frame again. A frame that fails the pattern, the
 * number parse or the unit lookup yields null from both methods.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// MT-SICS parser for weight lines such as <c>S S 1234.5 kg</c>.
/// Dynamic lines (<c>S D</c>) are reported as unstable; unsupported units are ignored.
/// </summary>
public sealed class MtSicsScaleProtocolParser : IScaleProtocolParser
{
    private static readonly Regex Pattern = new(
        @"^S\s+(?<status>[SD])\s+(?<value>[+-]?\s*\d+(?:\.\d+)?)\s*(?<unit>[A-Za-z]*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public decimal? TryParse(string rawFrame) => Read(rawFrame)?.Kilograms;
    public bool? TryParseStability(string rawFrame) => Read(rawFrame)?.IsStable;
    private static Reading? Read(string rawFrame)
    {
        // Null input becomes an empty string and fails the match. Trimming removes surrounding
        // whitespace and line endings before the anchored pattern is applied.
        var match = Pattern.Match((rawFrame ?? string.Empty).Trim());
        if (!match.Success) return null;
        // A space between sign and digits, as in "S S - 12.5 kg", is removed, giving -12.5.
        if (!decimal.TryParse(match.Groups["value"].Value.Replace(" ", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return null;
        var conversion = ScaleUnits.ToKilograms(match.Groups["unit"].Value);
        // The unit group can be empty, and ScaleUnits.ToKilograms decides whether the unit is
        // accepted. A null factor drops the reading. Status "S" marks the reading stable and "D"
        // marks it unstable.
        return conversion.HasValue ? new Reading(value * conversion.Value, match.Groups["status"].Value == "S") : null;
    }

    private readonly record struct Reading(decimal Kilograms, bool IsStable);
}
