/*
 * Turns a configured base address and check path into absolute HTTP or HTTPS URIs. Root normalizes
 * the base, Check appends the path to it, and IsLmsStabilityCheck tests only the path's ending.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>Joins <see cref="AlignmentRestApiConfig.BaseUrl"/> with <see cref="AlignmentRestApiConfig.CheckPath"/> for diagnostics.</summary>
public static class AlignmentRestUrl
{
    public static Uri? Root(string? baseUrl)
    {
        var trimmed = (baseUrl ?? string.Empty).Trim();
        if (trimmed.Length == 0) return null;

        if (!trimmed.Contains("://", StringComparison.Ordinal))
            trimmed = "http://" + trimmed;

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var root)) return null;
        if (root.Scheme != Uri.UriSchemeHttp && root.Scheme != Uri.UriSchemeHttps) return null;
        if (string.IsNullOrEmpty(root.Host)) return null;
        return root;
    }

    public static bool IsLmsStabilityCheck(string? checkPath)
    {
        // Backslashes become slashes and trailing slashes are dropped, so
        // "api\com\stabilitystatus\" still matches.
        var p = (checkPath ?? string.Empty).Replace('\\', '/').Trim().TrimEnd('/');
        return p.EndsWith("com/stabilitystatus", StringComparison.OrdinalIgnoreCase);
    }

    public static Uri? Check(AlignmentRestApiConfig rest) => Check(rest.BaseUrl, rest.CheckPath);

    public static Uri? Check(string? baseUrl, string? checkPath)
    {
        var root = Root(baseUrl);
        if (root is null) return null;

        var tail = (checkPath ?? string.Empty).Trim().TrimStart('/');
        if (!Uri.TryCreate(root.AbsoluteUri.TrimEnd('/') + "/" + tail, UriKind.Absolute, out var url))
            return root;
        return url;
    }
}
