namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Cuts one indicator's byte stream into the frames it maps to weighments.
///
/// The assembler is deliberately dumb about weights. It knows only:
/// terminators end a frame, a <em>frame-start character</em> opens the next
/// one even without a terminator, and a frame that never ends still has to
/// deliver. Everything that understands a reading stays in the parser.
/// </summary>
public sealed class ScaleFrameAssembler
{
    /// <summary>
    /// Upper bound on what is ever held.
    ///
    /// Some indicators stream with no terminator at all and no frame-start
    /// character to cut on, so this cap is what keeps the buffer finite.
    /// </summary>
    public const int MaxBufferChars = 512;

    private static readonly char[] Terminators = ['\r', '\n'];

    private readonly char[] _frameStarts;
    private readonly object _gate = new();
    private string _buffer = string.Empty;
    private bool _sawTerminator;

    public ScaleFrameAssembler(IReadOnlyCollection<char>? frameStarts = null)
    {
        // With no frame-start characters, only CR and LF cut frames.
        _frameStarts = frameStarts?.ToArray() ?? [];
    }

    /// <summary>
    /// True once a terminator or frame-start boundary has been seen. Only a
    /// stream that never showed one has its bare remainder treated as a
    /// frame — see <see cref="FlushIdle"/>.
    /// </summary>
    public bool FramesAreTerminated
    {
        get { lock (_gate) return _sawTerminator; }
    }

    /// <summary>
    /// Append a chunk and return every frame a terminator or frame-start
    /// character completed.
    /// </summary>
    public IReadOnlyList<string> Append(string? chunk)
    {
        if (string.IsNullOrEmpty(chunk))
        {
            return [];
        }

        List<string>? cut = null;

        lock (_gate)
        {
            _buffer += chunk;

            if (_buffer.Length > MaxBufferChars)
            {
                // Keeps the newest 512 characters, so overflow drops the oldest bytes, possibly
                // the head of a half-received frame.
                _buffer = _buffer[^MaxBufferChars..];
            }

            while (true)
            {
                var terminator = _buffer.IndexOfAny(Terminators);
                // The search starts at index 1 so the frame-start character that opens the current
                // buffer never cuts an empty frame in front of itself.
                var frameStart = _frameStarts.Length > 0 && _buffer.Length > 1
                    ? _buffer.IndexOfAny(_frameStarts, 1)
                    : -1;

                string frame;
                if (frameStart > 0 && (terminator < 0 || frameStart < terminator))
                {
                    // A new frame opened without the old one being
                    // terminated. The character is kept: it is what the next
                    // parser keys on.
                    frame = _buffer[..frameStart];
                    _buffer = _buffer[frameStart..];
                }
                else if (terminator >= 0)
                {
                    frame = _buffer[..terminator];
                    // Runs of CR/LF are eaten together, so CRLF or blank lines yield one cut
                    // instead of empty frames.
                    _buffer = _buffer[(terminator + 1)..].TrimStart('\r', '\n');
                }
                else
                {
                    break;
                }

                _sawTerminator = true; // terminator OR frame-start boundary — frame-delimited either way
                // Blank frames still mark the stream as terminated, but are not returned.
                if (!string.IsNullOrWhiteSpace(frame))
                {
                    (cut ??= []).Add(frame);
                }
            }
        }

        // Returns an empty list rather than null when nothing completed.
        return cut ?? (IReadOnlyList<string>)[];
    }

    /// <summary>
    /// The unterminated remainder, trimmed, for a stream that has never shown
    /// a terminator or frame-start boundary.
    ///
    /// Gated on <see cref="FramesAreTerminated"/>, so no frame-delimited
    /// stream ever reaches this path, and nothing is returned if the
    /// remainder is blank.
    /// </summary>
    public string? FlushIdle()
    {
        lock (_gate)
        {
            // Once any boundary was seen, an idle pause never forces out a partial frame.
            if (_sawTerminator || _buffer.Length == 0)
            {
                return null;
            }
            var remainder = _buffer.Trim();
            _buffer = string.Empty;
            return string.IsNullOrWhiteSpace(remainder) ? null : remainder;
        }
    }

    /// <summary>
    /// Clear the pending frame without changing what an indicator has proved
    /// about its terminators.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            // _sawTerminator is left alone on purpose, so a reset does not reopen the idle-flush
            // path.
            _buffer = string.Empty;
        }
    }
}
