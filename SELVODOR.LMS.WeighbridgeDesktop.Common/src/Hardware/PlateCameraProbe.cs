using System.Diagnostics;
using System.Net.Http;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Hardware;

/// <summary>
/// Outcome of a plate-camera snapshot probe — shared by the wizard's field check (so setup matches
/// what Gate In will actually see) and the CAMERA diagnostic.
/// </summary>
public sealed record PlateCaptureResult(bool Ok, byte[]? Image, string Message);

/// <summary>
/// Pulls one snapshot from the plate camera's still-capture URL and verifies it is a real JPEG —
/// distinguishing "unreachable / slow" from "wrong URL returning a web page".
/// </summary>
public static class PlateCameraProbe
{
    /// <param name="ct">Caller-owned cancellation.</param>
    public static async Task<PlateCaptureResult> CaptureAsync(string url, int timeoutMs, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        // HttpClient.Timeout expires as a TaskCanceledException, which the first catch reports as
        // a timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        try
        {
            var bytes = await http.GetByteArrayAsync(url, ct);
            sw.Stop();
            // JPEG files begin with the SOI marker FF D8. An HTML error page or redirect body
            // fails this check even when the response is 200.
            var isJpeg = bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            return isJpeg
                ? new(true, bytes, $"OK 200 · {bytes.Length:N0} bytes · {sw.ElapsedMilliseconds} ms")
                : new(false, null, $"Response is not a JPEG — check the snapshot URL points at a still image " +
                                   $"({bytes.Length:N0} bytes · {sw.ElapsedMilliseconds} ms)");
        }
        catch (TaskCanceledException)
        {
            sw.Stop();
            return new(false, null, $"Timeout after {sw.ElapsedMilliseconds} ms — camera unreachable/slow");
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Non-success HTTP statuses surface here as HttpRequestException, with the status in
            // the message.
            return new(false, null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
