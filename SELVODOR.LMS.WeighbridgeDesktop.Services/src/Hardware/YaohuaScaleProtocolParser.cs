using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Parses the weight segment of a Yaohua frame: optional STX, then sign + six digits
/// + decimal-point marker.
/// </summary>
public sealed class YaohuaScaleProtocolParser : IScaleProtocolParser
{
    /// <summary>
    /// The weight segment is preceded by STX.
    /// </summary>
    public IReadOnlyCollection<char> FrameStarts => new[] { '\u0002' };

    public decimal? TryParse(string rawFrame)
    {
        if (string.IsNullOrEmpty(rawFrame))
        {
            return null;
        }

        // Weight segment = optional leading STX + sign + 6 digits + marker.
        var stx = rawFrame.LastIndexOf('\u0002');
        // Without STX, only leading whitespace is removed; anything after the eighth character is
        // ignored.
        var body = stx >= 0 ? rawFrame[(stx + 1)..] : rawFrame.TrimStart();
        if (body.Length < 8)
        {
            return null;
        }

        var sign = body[0];
        if (sign is not ('+' or '-'))
        {
            return null;
        }

        var digits = body.Substring(1, 6);
        if (!digits.All(char.IsAsciiDigit))
        {
            return null;
        }

        // The marker counts decimal places, so only '0' to '6' are valid for six digits.
        var marker = body[7];
        if (marker is < '0' or > '6')
        {
            return null;
        }

        // Decimal digits are counted from point-marker '0' (0..6); value = mantissa / 10^marker.
        var value = decimal.Parse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        // For example, digits "012345" with marker '2' give 123.45.
        for (var i = 0; i < marker - '0'; i++)
        {
            value /= 10m;
        }

        // The digits are parsed unsigned, and the sign character is applied last.
        return sign == '-' ? -value : value;
    }
}
