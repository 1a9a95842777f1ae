using System;
using System.Collections.Generic;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Extracts a weight value from a raw serial frame produced by a specific scale protocol.
/// Implementations return a platform-neutral decimal. Keeping this interface in Core
/// means fake parsers can be used in unit tests without referencing System.IO.Ports.
/// </summary>
public interface IScaleProtocolParser
{
    /// <summary>
    /// Attempts to parse a weight from <paramref name="rawFrame"/>.
    /// Returns null when the frame does not carry a recognised weight value.
    /// </summary>
    decimal? TryParse(string rawFrame);

    /// <summary>
    /// Whether the bridge considers its reading stable, where the protocol reports it.
    /// </summary>
    /// <returns>
    /// True when the frame says stable, false when it says unstable, null when the
    /// protocol carries no stability field or the frame is not a weight reading.
    /// Parsers that cannot report it inherit the null default.
    /// </returns>
    bool? TryParseStability(string rawFrame) => null;

    /// <summary>
    /// The characters that can open a weight frame on this protocol.
    /// </summary>
    /// <remarks>Empty for parsers that cannot say, in which case the caller reads every line.</remarks>
    IReadOnlyCollection<char> FrameStarts => Array.Empty<char>();
}
