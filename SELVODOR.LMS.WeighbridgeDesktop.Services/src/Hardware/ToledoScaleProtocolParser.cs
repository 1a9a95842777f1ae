/*
 * Splits a comma-separated frame. Stability comes from the first field, where ST means stable and
 * US means unstable, matched case-insensitively. The weight comes from the last field and is
 * converted to kilograms through ScaleUnits. Both public methods share the private Read, so weight
 * and stability come from one parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Parses comma-separated Toledo frames, e.g. <c>ST,GS,    321</c> or <c>US,NT,345 kg</c>.
/// </summary>
public sealed class ToledoScaleProtocolParser : IScaleProtocolParser
{
    private static readonly Regex ValuePattern = new(
        @"^(?<value>[+-]?\d+(?:\.\d+)?)\s*(?<unit>[A-Za-z]*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public decimal? TryParse(string rawFrame)
    {
        return Read(rawFrame)?.Kilograms;
    }

    public bool? TryParseStability(string rawFrame)
    {
        return Read(rawFrame)?.IsStable;
    }

    private static Reading? Read(string rawFrame)
    {
        if (string.IsNullOrWhiteSpace(rawFrame))
        {
            return null;
        }

        // TrimEntries strips padding around each field; for example "ST,GS,    321" becomes ["ST",
        // "GS", "321"].
        string[] fields = rawFrame.Split(',', StringSplitOptions.TrimEntries);
        // A frame without a comma is a single field, which cannot supply both a status and a
        // value.
        if (fields.Length < 2)
        {
            return null;
        }

        // Any status other than ST or US rejects the whole frame instead of reporting a weight of
        // unknown stability.
        bool? isStable = fields[0].ToUpperInvariant() switch
        {
            "ST" => true,
            "US" => false,
            _ => null,
        };
        if (isStable is null)
        {
            return null;
        }

        // Only the last field is read, so middle fields such as GS or NT are ignored. Removing
        // spaces turns "345 kg" into "345kg", giving value 345 and unit "kg".
        Match match = ValuePattern.Match(fields[^1].Replace(" ", string.Empty));
        if (!match.Success)
        {
            return null;
        }

        if (!decimal.TryParse(
                match.Groups["value"].Value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out decimal amount))
        {
            return null;
        }

        // When the frame has no unit, as in "ST,GS,321", an empty unit code is passed; any null
        // factor rejects the frame.
        var factor = ScaleUnits.ToKilograms(match.Groups["unit"].Value);
        return factor is null ? null : new Reading(amount * factor.Value, isStable.Value);
    }

    private readonly record struct Reading(decimal Kilograms, bool IsStable);
}
