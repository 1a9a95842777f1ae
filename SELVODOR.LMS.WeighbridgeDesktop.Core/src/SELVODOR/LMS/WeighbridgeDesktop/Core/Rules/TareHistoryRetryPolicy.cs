using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

/// <summary>
/// Decides whether a failed tare-history read is worth a second *and* third attempt, and how
/// long to wait between them. A plain-data rule with no Windows dependency.
/// </summary>
public static class TareHistoryRetryPolicy
{
    /// <summary>Three attempts in all: the original read, then twice more on a transient fault.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// How long to wait before making the <paramref name="attempt"/>-th call (1-based).
    /// </summary>
    /// <remarks>
    /// The second retry waits longer than the first.
    /// </remarks>
    public static TimeSpan DelayBefore(int attempt) =>
        attempt == 1 ? TimeSpan.FromMilliseconds(250) : TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// True when the failure is a transient fault rather than a real answer.
    /// </summary>
    /// <remarks>
    /// Timeouts, cancellations, dropped connections and transient server errors are retried.
    /// </remarks>
    public static bool ShouldRetry(Exception ex) => ex switch
    {
        TimeoutException => true,
        TaskCanceledException => true,
        HttpRequestException http => IsRetryableStatus(http.StatusCode),
        _ => false,
    };

    /// <summary>
    /// A missing status means no response ever arrived, so the request never got an answer.
    /// Statuses not listed here, such as 400 or 404, are final answers and are not retried.
    /// </summary>
    private static bool IsRetryableStatus(HttpStatusCode? status) => status switch
    {
        null => true, // connection refused, reset mid-read, DNS hiccup
        HttpStatusCode.RequestTimeout => true,
        HttpStatusCode.TooManyRequests => true,
        HttpStatusCode.InternalServerError => true,
        HttpStatusCode.BadGateway => true,
        HttpStatusCode.ServiceUnavailable => true,
        HttpStatusCode.GatewayTimeout => true,
        _ => false,
    };
}
