using System;
using System.Linq;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

/// <summary>
/// Interprets barcode scanner keyboard input as a handheld TAP.
/// The scanner emits the typed text followed by Enter, and a physical tap
/// bounces as several rapid Enter presses. This decides whether an incoming
/// scan is the same tap again, so the processing page can avoid posting one
/// tap as several weighings. No source / UI dependency.
/// </summary>
public static class ScanTap
{
    /// <summary>
    /// How long a repeat of the just-processed code is suppressed, measured from when
    /// that processing finished. Generous against the handful of characters a tap's
    /// bounce emits, and far shorter than the fastest legitimate re-scan - the same
    /// truck returning, restarting the entry point, or correcting a bad tare.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cooldown applied to a code whose gate pass was already issued, so one gate tap
    /// cannot issue the same gate pass twice.
    /// </summary>
    public static readonly TimeSpan GatePassCooldown = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Codes starting with this prefix, in any letter case, are exempt from the per-code duplicate
    /// block.
    /// </summary>
    public const string TestPrintPrefix = "SAMPLE-";
    private static readonly char[] LineBreaks = { '\r', '\n' };

    /// <summary>Shortest repeated unit that is worth glue-checking, so a short false match stays implausible.</summary>
    private const int MinGluedCodeLength = 8;

    /// <summary>
    /// The code a scanner actually delivered. A slow handheld emits the same
    /// newline-terminated frame more than once, and each occurrence of the same pass
    /// would otherwise read as a different scan and post the weighing more than once.
    /// </summary>
    public static string Collapse(string frame)
    {
        // A null frame is treated as empty, so callers get an empty string rather than an
        // exception.
        var raw = (frame ?? string.Empty).Trim();
        if (raw.Length == 0) return string.Empty;

        // Each non-blank line counts as one tap. A single line still goes through the glue check.
        var taps = raw.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (taps.Length < 2) return Unglue(raw);
        // The comparison ignores case, so "abc" and "ABC" on two lines collapse to one code.
        if (!taps.All(t => string.Equals(t, taps[0], StringComparison.OrdinalIgnoreCase)))
            return raw; // genuinely different readings - leave them for the caller to handle

        // The frame is unglued after splitting, so a frame with several lines whose first line is
        // itself doubled still reduces to the base code.
        return Unglue(taps[0]);
    }

    /// <summary>
    /// A code made of one repeated unit - 583B1203583B1203, or 583B1203 repeated - is the
    /// same scan arriving glued to its own ghost.
    /// </summary>
    private static string Unglue(string raw)
    {
        // The search runs from the shortest unit up, so the first repeating unit found is the
        // smallest one. Codes shorter than 16 characters can never be unglued, because the unit
        // must fit at least twice. For example, a 16-character code with two equal 8-character
        // halves returns its first half.
        for (int unit = MinGluedCodeLength; unit <= raw.Length / 2; unit++)
        {
            // The unit must divide the length exactly, because a leftover tail means the string is
            // not whole repeats.
            if (raw.Length % unit != 0) continue;
            var candidate = raw[..unit];
            var glued = true;
            for (int i = unit; i < raw.Length && glued; i += unit)
                glued = string.Compare(raw, i, candidate, 0, unit, StringComparison.OrdinalIgnoreCase) == 0;
            if (glued) return candidate;
        }
        return raw;
    }

    /// <summary>
    /// Test-print pass codes are exempt from the per-code duplicate block so a
    /// supervisor can repeat the same printer/template labels back to back without
    /// waiting out the repeat window.
    /// </summary>
    public static bool IsTestPrint(string code) =>
        code.StartsWith(TestPrintPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when <paramref name="code"/> is the code whose gate pass was issued
    /// less than <see cref="GatePassCooldown"/> ago
    /// </summary>
    public static bool IsGatePassRepeat(string code, string? passed, TimeSpan sincePassed) =>
        !string.IsNullOrEmpty(passed)
        && sincePassed < GatePassCooldown
        && string.Equals(code, passed, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when <paramref name="code"/> is the same tap as the one processed <paramref name="sincePrevious"/> ago:
    /// the same code again, within <see cref="RepeatWindow"/>. <paramref name="previous"/> is null before any tap.
    /// </summary>
    public static bool IsRepeat(string code, string? previous, TimeSpan sincePrevious) =>
        !string.IsNullOrEmpty(previous)
        && sincePrevious < RepeatWindow
        && string.Equals(code, previous, StringComparison.OrdinalIgnoreCase);
}
