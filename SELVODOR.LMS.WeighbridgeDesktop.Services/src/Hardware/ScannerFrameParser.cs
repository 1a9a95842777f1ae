using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Cuts a scanner's serial byte stream into barcode frames.
///
/// Extracted from <see cref="ScannerSerialReader"/> for the same reason the
/// indicator's framing lives in <see cref="ScaleFrameAssembler"/>: the rule
/// was untestable buried in a port reader.
///
/// A frame ends at the configured delimiter. With no delimiter configured,
/// the remainder is closed by <see cref="Flush"/> when the stream pauses.
/// Each frame is trimmed of surrounding whitespace and of trailing escaped
/// <c>#0D</c>/<c>#0A</c> terminators.
/// </summary>
public sealed class ScannerFrameParser
{
    private readonly string _delimiter;
    private readonly int _maxFrameLength;
    private readonly StringBuilder _residue = new();

    public ScannerFrameParser(string delimiter, int maxFrameLength)
    {
        // Values like "\r\n" are what the appsettings file can actually
        // store, so the escape form is what callers pass.
        _delimiter = (delimiter ?? string.Empty)
            .Replace(@"\r", "\r")
            .Replace(@"\n", "\n");
        // Zero or negative falls back to 512, matching the scale assembler's cap.
        _maxFrameLength = maxFrameLength > 0 ? maxFrameLength : ScaleFrameAssembler.MaxBufferChars;
    }

    /// <summary>True when a delimiter is configured; false means pause-closed frames only.</summary>
    public bool HasDelimiter => _delimiter.Length > 0;

    /// <summary>
    /// Feed received bytes decoded to text; return every frame the stream
    /// completed. Frames that are blank after trimming are skipped, and a
    /// frame longer than the configured maximum is reported via
    /// <paramref name="onOversize"/> and dropped rather than surfaced — the
    /// same as an oversized unterminated remainder.
    /// </summary>
    public IEnumerable<string> Feed(string chunk, Action<int>? onOversize = null)
    {
        if (!string.IsNullOrEmpty(chunk))
        {
            _residue.Append(chunk);
        }

        var frames = new List<string>();

        // Drain every complete frame already in the residue: a fast scanner
        // can land "CODE1\nCODE2\n" in a single arrival.
        while (HasDelimiter)
        {
            var pending = _residue.ToString();
            var at = pending.IndexOf(_delimiter, StringComparison.Ordinal);
            if (at < 0) break;

            // Whitespace is trimmed before and after stripping, so "ABC #0D" yields "ABC".
            var payload = StripEscapedTerminator(pending[..at].Trim());
            // The residue is removed before the size check, so an oversized frame is dropped and
            // draining continues.
            _residue.Remove(0, at + _delimiter.Length);
            if (payload.Length == 0) continue;

            if (payload.Length > _maxFrameLength)
            {
                onOversize?.Invoke(payload.Length);
                continue;
            }
            frames.Add(payload);
        }

        // Only the unterminated tail is checked here; overflow discards it all, so the next frame
        // starts clean rather than behind stale bytes.
        if (_residue.Length > _maxFrameLength)
        {
            onOversize?.Invoke(_residue.Length);
            _residue.Clear();
        }

        return frames;
    }

    /// <summary>
    /// The unterminated remainder, for the idle pause.
    /// </summary>
    public string? Flush()
    {
        if (_residue.Length == 0) return null;
        // A flushed remainder is not checked against the maximum length, unlike frames cut in
        // Feed.
        var payload = StripEscapedTerminator(_residue.ToString().Trim());
        _residue.Clear();
        return payload.Length == 0 ? null : payload;
    }

    /// <summary>The pending residue, escaped for display.</summary>
    public string Pending => Escape(_residue.ToString());

    /// <summary>True while bytes are waiting on a delimiter that has not come.</summary>
    public bool HasPending => _residue.Length > 0;

    /// <summary>The configured delimiter, escaped for display.</summary>
    public string DelimiterDisplay => HasDelimiter ? Escape(_delimiter) : "(none)";

    private static string StripEscapedTerminator(string frame)
    {
        // Loops so stacked markers like "ABC#0D#0A" are all removed; the comparison ignores case.
        while (frame.Length >= 3 &&
               (frame.EndsWith("#0D", StringComparison.OrdinalIgnoreCase) ||
                frame.EndsWith("#0A", StringComparison.OrdinalIgnoreCase)))
        {
            frame = frame[..^3];
        }

        return frame.Trim();
    }

    private static string Escape(string value) =>
        value.Replace("\r", @"\r")
             .Replace("\n", @"\n")
             .Replace("\t", @"\t");

    public void Reset() => _residue.Clear();
}
