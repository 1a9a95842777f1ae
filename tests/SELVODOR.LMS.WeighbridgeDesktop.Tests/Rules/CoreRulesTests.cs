/*
 * Pins down pure weighbridge rules: the tare tolerance verdict and its approval flag, which
 * tare-history failures are retried and how the delay grows, and how scanner input is collapsed,
 * checked for repeats and recognised as a test print. Each test calls one static rule with inline
 * values.
 */
using System.Net;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Rules;

public class CoreRulesTests
{
    /// <summary>
    /// The tolerance is inclusive. Against 14000 with 100, a tare of 14100 passes while 14101 and
    /// 13899 fail. A null or zero previous tare means no history, and a negative tolerance fails
    /// even a 1 kg difference.
    /// </summary>
    [Theory]
    [InlineData(14100, 14000, 100, TareToleranceOutcome.WithinTolerance)]
    [InlineData(14101, 14000, 100, TareToleranceOutcome.OutOfTolerance)]
    [InlineData(13899, 14000, 100, TareToleranceOutcome.OutOfTolerance)]
    [InlineData(14000, null, 100, TareToleranceOutcome.NoHistory)]
    [InlineData(14000, 0, 100, TareToleranceOutcome.NoHistory)]
    [InlineData(14001, 14000, -5, TareToleranceOutcome.OutOfTolerance)]
    public void Tare_tolerance_is_inclusive_and_a_first_tare_records(int current, int? previous, int tolerance, TareToleranceOutcome expected)
    {
        var check = TareToleranceRule.Evaluate(current, previous, tolerance);
        Assert.Equal(expected, check.Outcome);
        // In every row, approval is required exactly when the outcome is OutOfTolerance.
        Assert.Equal(expected == TareToleranceOutcome.OutOfTolerance, check.RequiresApproval);
    }

    [Fact]
    public void Tare_check_unavailable_needs_approval_and_has_no_difference()
    {
        // Unavailable is a check that could not be made: it still demands approval but has no
        // difference to show.
        var check = TareToleranceCheck.Unavailable(12000m, 100m);
        Assert.True(check.RequiresApproval);
        Assert.Null(check.DifferenceKg);
        // DifferenceKg is signed, current minus previous: 11850 - 12000 = -150.
        Assert.Equal(-150m, TareToleranceRule.Evaluate(11850m, 12000m, 100m).DifferenceKg);
    }

    [Fact]
    public void Tare_history_retries_transient_failures_only()
    {
        // Timeouts, cancellations, and HTTP failures with no status or a 503 are retried. A 404
        // and a non-network exception are not.
        Assert.True(TareHistoryRetryPolicy.ShouldRetry(new TimeoutException()));
        Assert.True(TareHistoryRetryPolicy.ShouldRetry(new TaskCanceledException()));
        Assert.True(TareHistoryRetryPolicy.ShouldRetry(new HttpRequestException("refused")));
        Assert.True(TareHistoryRetryPolicy.ShouldRetry(new HttpRequestException("busy", null, HttpStatusCode.ServiceUnavailable)));
        Assert.False(TareHistoryRetryPolicy.ShouldRetry(new HttpRequestException("gone", null, HttpStatusCode.NotFound)));
        Assert.False(TareHistoryRetryPolicy.ShouldRetry(new InvalidOperationException()));
        // The delay grows with the attempt number.
        Assert.True(TareHistoryRetryPolicy.DelayBefore(1) < TareHistoryRetryPolicy.DelayBefore(2));
    }

    /// <summary>
    /// The same code sent twice, with or without line breaks, collapses to one copy, and the first
    /// copy's case is kept. Two different codes and ABCDABCD stay as given, and blank input becomes
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("EP-0001\r\nEP-0001\r\n", "EP-0001")]
    [InlineData("ep-12345678EP-12345678", "ep-12345678")]
    [InlineData("EP-0001\r\nEP-0002", "EP-0001\r\nEP-0002")]
    [InlineData("ABCDABCD", "ABCDABCD")]
    [InlineData("  ", "")]
    public void Scan_frames_collapse_repeated_taps(string frame, string expected) =>
        Assert.Equal(expected, ScanTap.Collapse(frame));

    [Fact]
    public void Scan_repeats_and_test_prints_are_recognised_within_their_windows()
    {
        Assert.True(ScanTap.IsTestPrint("sample-123"));
        Assert.False(ScanTap.IsTestPrint("EP-1"));
        // Repeats are matched ignoring case within 14 seconds but not at 15, and a null previous
        // code is not a repeat. The gate-pass check uses a shorter window: 2 seconds counts, 3
        // does not.
        Assert.True(ScanTap.IsRepeat("EP-1", "ep-1", TimeSpan.FromSeconds(14)));
        Assert.False(ScanTap.IsRepeat("EP-1", "EP-1", TimeSpan.FromSeconds(15)));
        Assert.False(ScanTap.IsRepeat("EP-1", null, TimeSpan.Zero));
        Assert.True(ScanTap.IsGatePassRepeat("EP-1", "EP-1", TimeSpan.FromSeconds(2)));
        Assert.False(ScanTap.IsGatePassRepeat("EP-1", "EP-1", TimeSpan.FromSeconds(3)));
    }
}
