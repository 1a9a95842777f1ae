/*
 * Reads a text frame made of an optional identifier of up to six letters or '#', an optional sign,
 * a decimal number and an optional unit of up to three letters. Read does the matching and unit
 * conversion once, and both public methods project the same Reading, so weight and stability come
 * from one parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

public sealed class SartoriusScaleProtocolParser : IScaleProtocolParser
{
    /// <summary>
    /// For example "N  +  12.5 kg" gives id "N", sign "+", value "12.5" and unit "kg"; the sign
    /// sits in its own group, so value never contains it.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^(?<id>[A-Za-z#]{0,6})\s*(?<sign>[+-])?\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>[A-Za-z]{0,3})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <returns>Weight value, or null if unparseable.</returns>
    public decimal? TryParse(string rawFrame)
    {
        return Read(rawFrame)?.Kilograms;
    }

    /// <returns>True if stable (a unit is reported), false if no unit is reported, null if unparseable.</returns>
    public bool? TryParseStability(string rawFrame)
    {
        return Read(rawFrame)?.IsStable;
    }

    private static Reading? Read(string rawFrame)
    {
        var match = Pattern.Match((rawFrame ?? string.Empty).Trim());
        if (!match.Success)
        {
            return null;
        }

        // Only a decimal point is allowed here because the regex has already split the sign off
        // into its own group.
        if (!decimal.TryParse(
            match.Groups["value"].Value,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var amount))
        {
            return null;
        }

        var unitCode = match.Groups["unit"].Value;
        var factor = ScaleUnits.ToKilograms(unitCode);
        // A null factor means the unit code is not recognised, and the whole frame is rejected
        // rather than guessed.
        if (factor is null)
        {
            return null;
        }

        // The sign is applied before conversion; the factor then scales the signed amount.
        if (match.Groups["sign"].Value == "-")
        {
            amount = -amount;
        }

        var isStable = unitCode.Length > 0;
        return new Reading(amount * factor.Value, isStable);
    }

    private readonly record struct Reading(decimal Kilograms, bool IsStable);
}
