namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Second-guesses a scanner's <c>"Delimiter"</c> setting from the bytes that
/// actually arrived.
///
/// <para>
/// The failure this exists for is quiet: the scanner <b>is</b> talking while
/// nothing is ever read, because the configured delimiter is not what those
/// bytes end with.
/// </para>
/// <para>
/// This is a <em>suggestion</em>, never applied on the operator's behalf: the
/// delimiter is per-unit configuration.
/// </para>
/// </summary>
public static class ScannerDelimiterGuess
{
    // Longest first, so CRLF is never reported as a lone CR it merely contains.
    private static readonly (string Literal, string Display)[] Candidates =
    [
        ("\r\n", @"\r\n"),
        ("\n", @"\n"),
        ("\r", @"\r"),
        ("\t", @"\t"),
        ("\x03", @"\x03"),
        (";", ";"),
    ];

    /// <summary>The verdict for a sample of received data.</summary>
    /// <param name="Delimiter">The value to put in Frame Delimiter; <c>""</c> means turn it off; <c>null</c> means there is nothing to suggest.</param>
    /// <param name="Display">The suggestion, escaped for printing.</param>
    /// <param name="Message">What to tell the operator.</param>
    public sealed record Result(string? Delimiter, string? Display, string Message)
    {
        public bool HasSuggestion => Delimiter is not null;
    }

    /// <summary>
    /// Compare the received sample against the configured delimiter and say
    /// what the delimiter should be.
    /// </summary>
    public static Result From(string? sample, string? configuredDelimiter)
    {
        if (string.IsNullOrEmpty(sample))
        {
            return new Result(null, null, "Nothing has arrived yet. Scan a barcode while this is listening.");
        }

        // The configured value is unescaped before comparison, so a stored "\r\n" matches real CR
        // LF.
        var configured = Decode(configuredDelimiter);
        foreach (var (literal, display) in Candidates)
        {
            // A delimiter at the very start is left over from an earlier read.
            if (sample.Contains(literal, StringComparison.Ordinal) &&
                sample.IndexOf(literal, StringComparison.Ordinal) != 0)
            {
                if (literal != configured)
                {
                    return new Result(literal, display,
                        $"Codes end with {display}. Frame Delimiter is set to {Describe(configuredDelimiter)}, so nothing is being read.");
                }

                return new Result(literal, display,
                    $"Codes end with {display}, which is what Frame Delimiter is already set to.");
            }
        }

        // Empty string here means turn framing off, unlike null, which means no suggestion.
        return new Result(string.Empty, "(none)",
            $"Data arrived ({Escape(sample)}) and ends with no terminator at all. Clear Frame Delimiter and each code will be closed by the pause after it.");
    }

    /// <summary>Turns the escaped form stored in settings into the real characters.</summary>
    public static string Decode(string? configured) =>
        (configured ?? string.Empty)
            .Replace(@"\r", "\r")
            .Replace(@"\n", "\n")
            .Replace(@"\t", "\t");

    /// <summary>Escapes control characters for display.</summary>
    public static string Escape(string? value) =>
        (value ?? string.Empty)
            .Replace("\r", @"\r")
            .Replace("\n", @"\n")
            .Replace("\t", @"\t")
            .Replace("\x03", @"\x03");

    /// <summary>
    /// An unset delimiter is described as \n to the operator, but Decode maps it to empty, so a
    /// received LF still reports a mismatch.
    /// </summary>
    private static string Describe(string? configured) =>
        string.IsNullOrWhiteSpace(configured) ? @"empty (treated as \n)" : configured.Trim();
}
