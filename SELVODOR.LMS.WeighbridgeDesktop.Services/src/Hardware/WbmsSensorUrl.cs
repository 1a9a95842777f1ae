using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// The sensor id a line is filed under, and the WBMS start/stop and LMS stop addresses built from
/// a base URL, a path and that id. One place joins them, so a missing slash is never guessed twice.
/// </summary>
public static class WbmsSensorUrl
{
    public const string DefaultStartPath = "/api/sensorStart";
    public const string DefaultStopPath = "/api/sensorStop";
    public const string DefaultLmsStopPath = "/api/weighbridge/com/wbstop";

    /// <summary>
    /// The configured device id when there is one; otherwise warehouse, gate area and line number
    /// joined by dashes. Empty when the line has no warehouse or no line number.
    /// </summary>
    public static string ResolveSensorId(string? deviceId, string areaLabel, string warehouseCode, string lineNo)
    {
        if (!string.IsNullOrWhiteSpace(deviceId)) return deviceId.Trim();
        if (string.IsNullOrWhiteSpace(warehouseCode) || string.IsNullOrWhiteSpace(lineNo)) return string.Empty;
        return string.IsNullOrWhiteSpace(areaLabel)
            ? $"{warehouseCode.Trim()}-{lineNo.Trim()}"
            : $"{warehouseCode.Trim()}-{areaLabel.Trim()}-{lineNo.Trim()}";
    }

    /// <summary>WBMS start address, or null when the WBMS base URL names no host.</summary>
    public static string? Start(AlignmentSensorConfig sensor)
        => Build(sensor.WbmsBaseUrl, sensor.WbmsStartPath, DefaultStartPath, sensor.DeviceId);

    /// <summary>WBMS stop address, or null when the WBMS base URL names no host.</summary>
    public static string? Stop(AlignmentSensorConfig sensor)
        => Build(sensor.WbmsBaseUrl, sensor.WbmsStopPath, DefaultStopPath, sensor.DeviceId);

    /// <summary>The base the LMS stop is sent to: the LMS address, else the stability reader's.</summary>
    public static string LmsStopBaseUrl(string restBaseUrl, string lmsBaseUrl)
        => string.IsNullOrWhiteSpace(lmsBaseUrl) ? (restBaseUrl ?? string.Empty).Trim() : lmsBaseUrl.Trim();

    public static string LmsStopPath(string path)
        => string.IsNullOrWhiteSpace(path) ? DefaultLmsStopPath : path.Trim();

    /// <summary>
    /// Root of <paramref name="baseUrl"/>, then the path (the fallback when blank) with exactly one
    /// slash between, then <c>?deviceid=</c> when a sensor id is given. Null when the base names no host.
    /// </summary>
    public static string? Build(string? baseUrl, string path, string fallbackPath, string sensorId)
    {
        var root = AlignmentRestUrl.Root(baseUrl);
        if (root is null) return null;
        var fragment = (string.IsNullOrWhiteSpace(path) ? fallbackPath : path.Trim()).TrimStart('/');
        var url = root.AbsoluteUri.TrimEnd('/') + "/" + fragment;
        return string.IsNullOrWhiteSpace(sensorId) ? url : $"{url}?deviceid={Uri.EscapeDataString(sensorId.Trim())}";
    }
}
