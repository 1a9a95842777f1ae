/*
 * Checks small shared client rules: reading a token's exp claim, how the session store picks and
 * clears its deadline, the UI scale factor, which gate areas the settings serve, and the values a
 * weighment slip derives. Each test builds its inputs in memory and asserts on one helper. The Jwt
 * builder is reused by the session test, so token expiries can be set as plain numbers.
 */
using System.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Rules;

public class CommonRulesTests
{
    /// <summary>
    /// Builds a three-part token with a base64url header, a payload holding sub and exp, and a
    /// literal signature part. A string exp is quoted and anything else is written with ToString,
    /// so JwtExpiry meets both JSON forms.
    /// </summary>
    internal static string Jwt(object exp)
    {
        // Base64url form: padding is trimmed, and '+' and '/' become '-' and '_'.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expJson = exp is string s ? $"\"{s}\"" : exp.ToString();
        return $"{B64("{\"alg\":\"HS256\"}")}.{B64($"{{\"sub\":\"u1\",\"exp\":{expJson}}}")}.sig";
    }

    [Fact]
    public void Jwt_expiry_reads_number_or_string_exp_and_degrades_to_null()
    {
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_800_000_000), JwtExpiry.Of(Jwt(1_800_000_000)));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_800_000_000), JwtExpiry.Of(Jwt("1800000000")));
        Assert.Null(JwtExpiry.Of("opaque-refresh-token"));
        // A dotted input whose payload can't be decoded gives null and does not throw.
        Assert.Null(JwtExpiry.Of("a.!!!notbase64"));
        // A fractional exp gives null, so only whole seconds are read.
        Assert.Null(JwtExpiry.Of(Jwt(1.5)));
    }

    [Fact]
    public void Session_deadline_is_the_earlier_expiry_and_expiring_clears_then_raises()
    {
        var store = new SessionStore();
        // The two tokens expire at 2,000,000,000 and 1,900,000,000, and Deadline takes the earlier
        // one.
        store.SetSession(Jwt(2_000_000_000), Jwt(1_900_000_000), "u1", "operator", "BU01", "OPERATOR");
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_900_000_000), store.Deadline);
        // The second token is now opaque, and JwtExpiry gives null for it. The deadline follows
        // the only readable expiry, 1,700,000,000.
        store.UpdateTokens(Jwt(1_700_000_000), "opaque");
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), store.Deadline);

        bool? authenticatedWhenRaised = null;
        // The handler samples IsAuthenticated when the event fires. This shows the session is
        // cleared before SessionExpired is raised.
        store.SessionExpired += (_, _) => authenticatedWhenRaised = store.IsAuthenticated;
        store.ExpireSession();
        Assert.False(authenticatedWhenRaised);
        Assert.Null(store.Deadline);
        Assert.Equal(string.Empty, store.AccessToken);
    }

    /// <summary>
    /// Results are compared to three decimals. A zero-size window at 150 gives 1.5, zero percent at
    /// 1920x1080 gives 1.0, and 10 percent at 800x400 gives 0.25.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 150, 1.5)]
    [InlineData(1280, 720, 150, 1.0)]
    [InlineData(3840, 2160, 150, 2.0)]
    [InlineData(1920, 1080, 0, 1.0)]
    [InlineData(800, 400, 10, 0.25)]
    public void Ui_scale_fits_the_window_times_the_clamped_user_percent(double w, double h, int percent, double expected) =>
        Assert.Equal(expected, UiScale.FactorFor(w, h, percent), 3);

    /// <summary>
    /// The settings serve only the flagged area. With neither flag set, they serve the area anyway,
    /// as the last row shows.
    /// </summary>
    [Theory]
    [InlineData(true, false, GateArea.In, true)]
    [InlineData(true, false, GateArea.Out, false)]
    [InlineData(false, true, GateArea.Out, true)]
    [InlineData(false, false, GateArea.In, true)]
    public void App_settings_serve_only_the_flagged_gate_unless_none_is_flagged(bool gateIn, bool gateOut, GateArea area, bool expected) =>
        Assert.Equal(expected, new AppSettings { ServesGateIn = gateIn, ServesGateOut = gateOut }.Serves(area));

    [Fact]
    public void Slip_data_computes_net_and_orders_weigh_times()
    {
        var tareAt = new DateTime(2026, 5, 13, 9, 0, 0, DateTimeKind.Local);
        // Gross is taken 30 minutes before tare, so the weighed-in display shows the gross time
        // and the weighed-out display shows the tare time.
        var grossAt = tareAt.AddMinutes(-30);
        var slip = new WeighmentSlipData
        {
            Stage = PrintStage.WbOut,
            TareWeightKg = 14000m, TareWeightAt = tareAt,
            GrossWeightKg = 39500m, GrossWeightAt = grossAt,
        };
        // Net is gross minus tare: 39500 - 14000 = 25500.
        Assert.Equal(25500m, slip.NetWeightKg);
        Assert.True(slip.HasBothWeighTimes);
        Assert.Equal("08:30:00", slip.WeighedInDisplay);
        Assert.Equal("09:00:00", slip.WeighedOutDisplay);
        Assert.True(slip.ShowGrossAndNet);

        // The first-weighing stage has only a tare time, so it has one weigh time and an empty
        // weighed-in display.
        var wbIn = new WeighmentSlipData { Stage = PrintStage.WbIn, TareWeightKg = 14000m, TareWeightAt = tareAt };
        Assert.False(wbIn.HasBothWeighTimes);
        Assert.Equal(string.Empty, wbIn.WeighedInDisplay);
        Assert.True(wbIn.ShowTare);
        Assert.False(wbIn.ShowGross);
        // RoutingFlow is derived from OperationMode: an inbound operation routes as the inbound
        // print flow.
        Assert.Equal(PrintTransactionFlow.Inbound, new WeighmentSlipData { OperationMode = Core.Contracts.Enums.OperationMode.Inbound }.RoutingFlow);
    }
}
