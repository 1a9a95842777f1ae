using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Scale/indicator protocol profiles.
///
/// A profile only picks an <see cref="IScaleProtocolParser"/> for reading
/// frames the way the indicator writes them. A profile id this build does
/// not recognise yields no parser and is read as <see cref="Default"/>
/// rather than refused.
/// </summary>
public static class ScaleProtocolProfiles
{
    /// <summary>No profile parser: the first number in the frame is read.</summary>
    public const string Default = "default";

    /// <summary>Mettler Toledo / A&amp;D / CAS <c>ST,GS,+xxxxx.xxKg</c>.</summary>
    public const string Toledo = "toledo";

    /// <summary>
    /// Mettler Toledo continuous transmission: STX, three status bytes,
    /// then six weight digits.
    /// </summary>
    public const string ToledoContinuous = "toledo-continuous";

    /// <summary>Mettler Toledo MT-SICS <c>S S      1390 kg</c>.</summary>
    public const string MtSics = "mt-sics";

    /// <summary>Yaohua / Keli XK3190 continuous (<c>tf=0</c>).</summary>
    public const string Yaohua = "yaohua";

    /// <summary>Keli XK3118 / Yaohua transmission-format-1 reversed digits.</summary>
    public const string ReversedDigits = "reversed";

    /// <summary>SMA standard output (Avery Weigh-Tronix, Rice Lake, Cardinal, Rinstrum).</summary>
    public const string Sma = "sma";

    /// <summary>Sartorius SBI automatic output <c>+   1390.0 kg</c>.</summary>
    public const string Sartorius = "sartorius";

    /// <summary>
    /// Lists only canonical ids; the aliases accepted by For and DescriptionOf are not in it.
    /// </summary>
    public static IReadOnlyList<string> Known { get; } =
    [
        Default, Toledo, ToledoContinuous, MtSics, Yaohua, ReversedDigits, Sma, Sartorius,
    ];

    /// <summary>
    /// A one-line description of how frames are read under the profile.
    /// </summary>
    public static string DescriptionOf(string? profileId) => Normalise(profileId) switch
    {
        Toledo or "and" or "cas" or "st-gs" or "stgs" =>
            "Reads the ST/US status, gross/net and unit of frames like ST,GS,+0000090Kg (A&D, CAS and compatibles). Stability comes from the indicator itself.",
        ToledoContinuous =>
            "Mettler Toledo continuous output: STX, three status bytes, then six weight digits, like )0   1390    00. Sign and motion come from the status bytes.",
        "sics" or MtSics =>
            "Mettler Toledo MT-SICS replies like S S      1390 kg. S S is stable, S D is moving.",
        Yaohua or "xk3190" or "yaohua-tf0" =>
            "Yaohua XK3190 continuous (tf=0): STX, sign, six digits, decimal places, check bytes, ETX. Stability is guessed from repeated readings.",
        "tf1" or "keli" or "yaohua-tf1" or ReversedDigits =>
            "Keli XK3118 / Yaohua tf=1: each reading starts with = and is sent last digit first, like =0931000 for 1390. Stability is guessed from repeated readings.",
        Sma =>
            "SMA standard output (Avery Weigh-Tronix, Rice Lake, Cardinal, Rinstrum): status, gross/net, motion, weight and unit. M marks a moving load.",
        "sbi" or Sartorius =>
            "Sartorius SBI output like +   1390.0 kg. The unit is left off while the load moves.",
        Default or "" =>
            "Takes the first number in the frame, whatever its format. Stability is guessed from repeated readings.",
        _ => "Not a profile this version knows — frames are read the same way as Default.",
    };

    /// <summary>
    /// The parser for a profile, or <c>null</c> for <see cref="Default"/> and
    /// for a profile this build does not know.
    /// </summary>
    public static IScaleProtocolParser? For(string? profileId)
    {
        // Each call builds a new parser, so any state a parser keeps is never shared between
        // callers.
        return Normalise(profileId) switch
        {
            Toledo or "and" or "cas" or "st-gs" or "stgs" => new ToledoScaleProtocolParser(),
            ToledoContinuous => new ToledoContinuousScaleProtocolParser(),
            "sics" or MtSics => new MtSicsScaleProtocolParser(),
            Yaohua or "xk3190" or "yaohua-tf0" => new YaohuaScaleProtocolParser(),
            "tf1" or "keli" or "yaohua-tf1" or ReversedDigits => new ReversedDigitsScaleProtocolParser(),
            Sma => new SmaScaleProtocolParser(),
            "sbi" or Sartorius => new SartoriusScaleProtocolParser(),
            _ => null,
        };
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces: " TOLEDO " selects Toledo, and null or blank
    /// is Default.
    /// </summary>
    private static string Normalise(string? profileId) => (profileId ?? string.Empty).Trim().ToLowerInvariant();
}
