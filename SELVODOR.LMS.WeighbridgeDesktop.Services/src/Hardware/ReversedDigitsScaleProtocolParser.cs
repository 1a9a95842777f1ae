/*
 * Extracts a weight from frames whose digits arrive in reverse order. It takes the text after the
 * last '=', rejects empty or overlong bodies, reverses the characters and parses the result as an
 * invariant-culture decimal.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

public sealed partial class ReversedDigitsScaleProtocolParser : IScaleProtocolParser
{
    private const char FrameStart = '=';

    /// <summary>Longest body read as a weight; anything longer is noise or several frames glued together.</summary>
    private const int MaxBodyLength = 16;

    public IReadOnlyCollection<char> FrameStarts => new[] { FrameStart };

    public decimal? TryParse(string rawFrame)
    {
        if (string.IsNullOrEmpty(rawFrame))
        {
            return null;
        }

        // Searching from the end picks the latest frame when a buffer holds several; for example
        // "=5.01=05.321" yields body "05.321".
        var start = rawFrame.LastIndexOf(FrameStart);
        if (start < 0)
        {
            return null;
        }

        var body = rawFrame[(start + 1)..].Trim();
        if (body.Length == 0 || body.Length > MaxBodyLength)
        {
            return null;
        }

        // Reversal turns a trailing sign into a leading one, so "05.321-" becomes "-123.50" and
        // parses as -123.50.
        var reversed = new string(body.Reverse().ToArray()).Trim();
        return decimal.TryParse(
            reversed,
            System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }
}
