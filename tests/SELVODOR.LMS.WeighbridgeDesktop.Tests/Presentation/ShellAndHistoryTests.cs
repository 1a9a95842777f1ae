/*
 * Exercises the login screen's input checks and the history screen's paging and filters against a
 * started TestHost. The host's recorded requests, in-memory store and settings path show what each
 * action did or did not do. The login test checks that bad input stops before any identity call or
 * settings write. The history test seeds weighings around one day and reads back pages, counts and
 * the status line.
 */
using LmsServer;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Presentation;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other.
/// </summary>
[Collection(TestHostCollection.Name)]
public class ShellAndHistoryTests
{
    [Fact]
    public async Task Login_refuses_a_blank_field_before_any_call_and_a_non_http_server_address_before_any_write()
    {
        await using var host = await TestHost.StartAsync();
        using var login = host.Get<LoginViewModel>();

        login.Username = "operator";
        // A password made only of spaces counts as blank.
        login.Password = "   ";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal("Username and password are required.", login.ErrorMessage);
        // The check happens before any request: no identity endpoint is called and no session is
        // stored.
        Assert.DoesNotContain(host.Requests, r => r.Contains("/api/identity/"));
        Assert.False(host.Get<ISessionStore>().IsAuthenticated);

        login.OpenServerSettingsCommand.Execute(null);
        // An ftp address is refused, so the panel stays open with an error and no user settings
        // file is written.
        login.ServerUrlDraft = "ftp://10.0.0.5";
        login.SaveServerSettingsCommand.Execute(null);
        Assert.Equal("Enter a valid URL, e.g. http://10.0.0.5:8080", login.ServerSettingsError);
        Assert.True(login.IsServerSettingsOpen);
        Assert.False(File.Exists(TestHost.UserSettingsPath));
    }

    [Fact]
    public async Task History_pages_by_twenty_and_sends_dates_end_exclusive_keyword_and_mode()
    {
        await using var host = await TestHost.StartAsync();
        // WH01 holds 4 weighings in the last 7 days; 20 more fill page 1, and three sit on the edges of one day.
        var day = DateTime.Today.AddDays(-3);
        foreach (var n in Enumerable.Range(1, 20))
            host.Store.Weighings.Add(Completed($"T-PAGE-{n:00}", day.AddHours(12)));
        host.Store.Weighings.Add(Completed("T-EDGE-START", day));
        // One second before the next midnight is still inside the day. The exact midnight on the
        // next line belongs to the following day and must be left out.
        host.Store.Weighings.Add(Completed("T-EDGE-END", day.AddDays(1).AddSeconds(-1)));
        host.Store.Weighings.Add(Completed("T-EDGE-NEXT", day.AddDays(1)));
        await host.SignInAsync();
        var history = host.Get<HistoryViewModel>();

        await history.OnNavigatedToAsync();
        // 4 + 20 + 3 = 27 records; at 20 per page that gives 2 pages, with 20 on page 1 and 7 on
        // page 2.
        Assert.Equal((1, 2, 27, 20), (history.CurrentPage, history.TotalPages, history.TotalCount, history.Items.Count));
        Assert.True(history.HasNextPage);
        Assert.False(history.HasPrevPage);
        await history.NextPageCommand.ExecuteAsync(null);
        Assert.Equal((2, 7), (history.CurrentPage, history.Items.Count));
        Assert.False(history.NextPageCommand.CanExecute(null));
        Assert.True(history.PrevPageCommand.CanExecute(null));

        // With both ends on the same day, the range runs up to but not including the following
        // midnight, so T-EDGE-NEXT drops out. The padded keyword still matches the other two, and
        // the noon T-PAGE rows don't contain it.
        history.DateFrom = day;
        history.DateTo = day;
        history.Keyword = " T-EDGE ";
        await history.SearchCommand.ExecuteAsync(null);
        // A new search returns to page 1.
        Assert.Equal(1, history.CurrentPage);
        Assert.Equal(["T-EDGE-END", "T-EDGE-START"], history.Items.Select(i => i.WeighingNumber).Order());

        history.DateFrom = DateTime.Today.AddDays(-7);
        history.DateTo = DateTime.Today;
        history.Keyword = "";
        history.FilterModeText = "Outbound";
        await history.SearchCommand.ExecuteAsync(null);
        // The 23 weighings added above all carry EP-H01, and none of them is listed under
        // Outbound.
        Assert.Equal(["EP-H02", "EP-H03", "EP-OUT-OPEN"], history.Items.Select(i => i.EntryPassCode).Order());
        Assert.All(history.Items, i => Assert.Equal("OUT", i.ModeDisplay));
        Assert.Equal("Showing 3 of 3 records (page 1 / 1)", history.StatusMessage);
    }

    private static Weighing Completed(string number, DateTime localTime)
    {
        // Stored times are UTC; converting from local time keeps the seeded instants on local day
        // edges.
        var at = localTime.ToUniversalTime();
        return new Weighing
        {
            Number = number, PassCode = "EP-H01", Status = "COMPLETED", WeighingDate = at, FirstServerAt = at, FirstAt = at,
            SecondAt = at, GateIn = "In", GateOut = "Out", Bruto = 20000, Tare = 8000, Netto = 12000,
        };
    }
}
