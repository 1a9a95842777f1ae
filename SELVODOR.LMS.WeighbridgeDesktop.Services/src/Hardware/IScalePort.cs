/*
 * Declares the scale port contract, which opens and closes the port and raises events carrying
 * received text or fault text. It also holds a parser that turns one raw scale line into a weight.
 * The parser rejects blank lines and lines with error-type markers, then reads the first signed
 * decimal number in the line.
 */
using System.Text.RegularExpressions;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>Transport-only weighbridge serial port; protocol parsing stays in Core contracts.</summary>
public interface IScalePort : IDisposable
{
    bool IsOpen { get; }
    void Open();
    void Close();
    event EventHandler<string>? DataReceived;
    event EventHandler<string>? Faulted;
}

/// <summary>Parser for legacy unbuffered scale lines. It never opens hardware.</summary>
public sealed class NaiveLineScaleProtocolParser : Core.Contracts.IScaleProtocolParser
{
    private static readonly Regex WeightPattern = new(
        @"[+-]?\d+(?:\.\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public decimal? TryParse(string rawFrame)
    {
        if (string.IsNullOrWhiteSpace(rawFrame))
            return null;

        var upper = rawFrame.ToUpperInvariant();
        // The markers are tested on an upper-cased copy, so lower-case forms are rejected too. "
        // OL" only matches with its leading space.
        if (upper.Contains("ERR") || upper.Contains(" OL") || upper.StartsWith("US,"))
            return null;

        // Only the first numeric run is used, so "+001234.5 kg" gives 1234.5. A line with an
        // earlier digit run yields that run instead.
        var match = WeightPattern.Match(rawFrame);
        return match.Success && decimal.TryParse(match.Value,
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }
}
