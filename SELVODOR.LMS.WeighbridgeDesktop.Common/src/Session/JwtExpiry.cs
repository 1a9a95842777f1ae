using System.Text;
using System.Text.Json;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

/// <summary>
/// Reads the <c>exp</c> claim out of a JWT access token so the UI can warn
/// the operator before auth silently lapses.
///
/// Decodes the payload segment only — base64url → JSON → <c>exp</c> seconds.
/// The signature is deliberately NOT verified: the client holds no signing
/// key and never makes an authorization decision from the claim. The server
/// enforces expiry regardless; this is purely a display convenience. A
/// malformed or opaque (non-JWT) token yields <c>null</c> so callers fall
/// back to refresh-token reasoning or to a 401.
/// </summary>
public static class JwtExpiry
{
    /// <summary>The token's expiry instant, or <c>null</c> if it cannot be read.</summary>
    public static DateTimeOffset? Of(string? token)
    {
        // A null token is treated as empty, so it fails the segment check below instead of
        // throwing.
        string[] parts = (token ?? string.Empty).Split('.');
        // Only the payload segment is read, so a token with just header and payload still
        // qualifies.
        if (parts.Length < 2) return null; // not a JWT — no display data
        try
        {
            using JsonDocument doc = JsonDocument.Parse(Decode(parts[1]));
            if (!doc.RootElement.TryGetProperty("exp", out JsonElement exp)) return null;

            // Some issuers write exp as a numeric string, so both forms are accepted; a fractional
            // or out-of-range number fails TryGetInt64 and yields null.
            return exp.ValueKind switch
            {
                JsonValueKind.Number when exp.TryGetInt64(out long s) => DateTimeOffset.FromUnixTimeSeconds(s),
                JsonValueKind.String when long.TryParse(exp.GetString(), out long s) => DateTimeOffset.FromUnixTimeSeconds(s),
                _ => null,
            };
        }
        catch
        {
            // FromUnixTimeSeconds throws for values outside its range, which also lands here.
            return null; // any decode/parse failure degrades to "unknown"
        }
    }

    /// <summary>
    /// The earlier of two optional deadlines — the access and refresh tokens
    /// are issued at different moments and may have different lifetimes, so
    /// the earlier of the two is when the session is actually genuinely off.
    /// </summary>
    public static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        // On equal instants the second argument is returned; either is the same deadline.
        return a.Value < b.Value ? a : b;
    }

    /// <summary>
    /// base64url → bytes. JWT omits base64 padding, so restore it before
    /// handing the segment to <see cref="Convert.FromBase64String"/>.
    /// </summary>
    private static byte[] Decode(string segment)
    {
        string b64 = segment.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 22-character segment gets 2 '=' for 24, a
        // 23-character one gets 1, a 24-character one gets none.
        int pad = (4 - b64.Length % 4) % 4;
        return Convert.FromBase64String(b64.PadRight(b64.Length + pad, '='));
    }
}
