/*
 * Exercises server address, sign-in, warehouse choice, ping and session expiry through
 * LoginViewModel, WarehousePickerViewModel and ShellViewModel, all resolved from a test host.
 * Window callbacks such as RequestRestart, CloseWithSuccess and WarehouseConfirmed are replaced
 * with flags, so the test sees what the window would have done. Session state is read back from
 * ISessionStore.
 */
using System.Text.Json.Nodes;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;
using AppRoot = SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.App;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>J1–J4: the sign-in and shell jobs, through the program's own view models against the LMS API stand-in.</summary>
[Collection(TestHostCollection.Name)]
public class SignInJobTests
{
    [Fact]
    public async Task J1_saving_a_server_address_keeps_the_bridges_and_asks_for_the_restart_that_reads_it()
    {
        // An existing bridge entry is seeded so the save can be shown to merge into the user
        // settings file rather than replace it.
        await using var host = await TestHost.StartAsync(userSettingsJson: """{ "Bridges": [ { "BridgeId": 7 } ] }""");
        using var login = host.Get<LoginViewModel>();
        var restarted = false;
        login.RequestRestart = () => restarted = true;

        login.OpenServerSettingsCommand.Execute(null);
        // The surrounding spaces are trimmed before saving, as the final assertion shows.
        login.ServerUrlDraft = " http://127.0.0.1:5999 ";
        login.SaveServerSettingsCommand.Execute(null);

        Assert.True(restarted);
        Assert.False(login.IsServerSettingsOpen);
        var saved = JsonNode.Parse(File.ReadAllText(TestHost.UserSettingsPath))!;
        Assert.Equal(7, (int)saved["Bridges"]![0]!["BridgeId"]!);
        // BuildConfiguration reads the saved file, so the next start would use the new address;
        // that is why a restart is requested.
        Assert.Equal("http://127.0.0.1:5999", AppRoot.BuildConfiguration()["ApiSettings:BaseUrl"]);
    }

    [Fact]
    public async Task J2_sign_in_then_pick_a_warehouse_and_a_wrong_password_is_refused()
    {
        await using var host = await TestHost.StartAsync();
        var session = host.Get<ISessionStore>();
        using var login = host.Get<LoginViewModel>();
        var closed = false;
        login.CloseWithSuccess = () => closed = true;

        login.Username = "operator";
        login.Password = "wrong";
        // A wrong password sets the error message, leaves the session unauthenticated and does not
        // close the window.
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Invalid username or password.", login.ErrorMessage);
        Assert.False(session.IsAuthenticated || closed);

        login.Password = "password123";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(closed);
        Assert.Equal(("BU01", "Weighbridge Operator"), (session.BusinessUnitCode, session.OperatorName));

        var picker = host.Get<WarehousePickerViewModel>();
        var confirmed = false;
        picker.WarehouseConfirmed = () => confirmed = true;
        await picker.LoadAsync();
        Assert.Equal(["GD-001", "WH01"], picker.Warehouses.Select(w => w.Code).Order());
        // Confirm stays disabled until a warehouse is selected.
        Assert.False(picker.ConfirmWarehouseCommand.CanExecute(null));
        picker.SelectedWarehouse = picker.Warehouses.Single(w => w.Code == "WH01");
        picker.ConfirmWarehouseCommand.Execute(null);
        Assert.True(confirmed);
        Assert.Equal("WH01", session.WarehouseCode);
    }

    [Fact]
    public async Task J3_ping_shows_the_latency_and_turns_offline_when_the_server_is_gone()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        var shell = host.Get<ShellViewModel>();

        await shell.PingCommand.ExecuteAsync(null);
        Assert.True(shell.LatencyHealthy);
        // A healthy ping shows whole milliseconds.
        Assert.Matches(@"^\d+ ms$", shell.LatencyDisplay);

        // With the server stopped, the ping fails and the display switches to Offline.
        await host.Server.StopAsync();
        await shell.PingCommand.ExecuteAsync(null);
        Assert.False(shell.LatencyHealthy);
        Assert.Equal("Offline", shell.LatencyDisplay);
    }

    [Fact]
    public async Task J4_the_banner_counts_down_extend_renews_the_sign_in_and_the_deadline_expires_it()
    {
        // A three-second token lifetime makes the banner critical at once and lets expiry happen
        // within the test.
        await using var host = await TestHost.StartAsync(new Dictionary<string, string?> { ["Lms:TokenLifetimeSeconds"] = "3" });
        await host.SignInAsync();
        var session = host.Get<ISessionStore>();
        var banner = host.Get<ShellViewModel>().SessionExpiry;
        var expired = new TaskCompletionSource();
        session.SessionExpired += (_, _) => expired.TrySetResult();

        banner.Tick();
        Assert.True(banner.IsVisible && banner.IsCritical);
        // The countdown starts from at most three seconds.
        Assert.Matches(@"^00:0[0-3]$", banner.Countdown);

        var first = session.Deadline;
        // Waiting over a second means the renewed deadline, taken from a fresh three-second
        // lifetime, lies past the first one.
        await Task.Delay(1100);
        await banner.ExtendCommand.ExecuteAsync(null);
        Assert.True(session.Deadline > first);

        // SessionExpired must fire within 10 seconds. After it, the session is signed out and the
        // banner hidden.
        await expired.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(session.IsAuthenticated);
        Assert.False(banner.IsVisible);
    }
}
