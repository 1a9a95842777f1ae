using System.Globalization;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Toledo continuous output parser.
///
/// Record format, read after the last STX:
/// - character 1 is a status byte (sign, out-of-range and motion bits)
/// - characters 3–8 hold the weight digits
///
/// The scale reports in whatever unit its own menu is configured to (often lb). This
/// parser only decodes. It does NOT convert units.
/// </summary>
public sealed class ToledoContinuousScaleProtocolParser : IScaleProtocolParser
{
    // STX begins every data record.
    private const char Stx = '\u0002';

    public IReadOnlyCollection<char> FrameStarts => [Stx];

    // Indicator status flags: overload and motion are distinct facts, reported apart.
    private const int SignBit = 0b_0000_0010;
    private const int OutOfRangeBit = 0b_0000_0100; // 4
    private const int MotionBit = 0b_0000_1000;     // 8 — set = in motion

    private readonly record struct Reading(decimal Kilograms, bool IsStable);

    /// <summary>
    /// Decode a Toledo continuous weighing frame.
    /// </summary>
    /// <param name="rawFrame">
    /// A raw frame; only the record after its last STX is read.
    /// </param>
    /// <returns>The decoded weight, or <see langword="null"/> if decoding fails.</returns>
    public decimal? TryParse(string rawFrame) => Read(rawFrame)?.Kilograms;

    /// <inheritdoc/>
    public bool? TryParseStability(string rawFrame) => Read(rawFrame)?.IsStable;

    private static Reading? Read(string rawFrame)
    {
        if (string.IsNullOrEmpty(rawFrame)) return null;

        // Take the last record: reads do not sit on frame boundaries, and the newest
        // reading is the one a weighbridge acts on.
        var stx = rawFrame.LastIndexOf(Stx);
        // With no STX, leading whitespace is trimmed so the status byte lands at index 1.
        var body = stx >= 0 ? rawFrame[(stx + 1)..] : rawFrame.TrimStart();

        // a record too short to hold a weight would make the fixed offsets read past
        // the end, and TryParse is on the scale's receive path
        if (body.Length < 9) return null;

        // an overloaded indicator sends its overflow word rather than a weight and may
        // set no sign at all — decoding it would chase digits in text that has none
        var status = body[1];
        // An out-of-range record gives no weight and no stability, so the reader keeps both from
        // the last good frame.
        if ((status & OutOfRangeBit) != 0) return null;

        // The six digit positions are trimmed, so padded spaces are allowed and an all-blank field
        // is rejected below.
        var digits = body.Substring(3, 6).Trim();
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return null;

        // NumberStyles.None accepts digits only; any sign comes from the status bit below.
        var kilograms = decimal.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
        if ((status & SignBit) != 0) kilograms = -kilograms;

        // The motion bit clear means the reading is stable, and set means in motion.
        return new Reading(kilograms, IsStable: (status & MotionBit) == 0);
    }
}
