/*
 * Drives the History and Activity view models against a signed-in test host, then checks the
 * printed slips, API requests, user messages and saved workbooks. The view models come either from
 * the host's container or from ActivatorUtilities with a ClosedXmlWorkbookExporter passed in, so
 * downloads produce real .xlsx files that can be opened again. Prints, messages and the save path
 * all go through host.Ui, and API calls are read from host.Requests. Activity events go through
 * the registered IActivityLog, which sends in the background. UntilAsync therefore flushes it
 * until host.Store shows them, and only then does a view model list them.
 */
using ClosedXML.Excel;
using LmsServer;
using Microsoft.Extensions.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>
/// J24–J28: History and Activity through the view models as the app builds them, against the LMS API
/// stand-in; workbooks through the app's own ClosedXML exporter, read back. J23 is in ShellAndHistoryTests.
/// </summary>
[Collection(TestHostCollection.Name)]
public class HistoryActivityJobTests
{
    /// <summary>Line WH01/L1 (the seeded weighings' line): an outbound WB OUT prints two documents.</summary>
    private const string TwoDocumentBridge = """
        { "Bridges": [ { "BridgeId": 1, "BridgeName": "Bridge 1", "WarehouseCode": "WH01", "LineNo": "L1",
          "LineId": "11111111-1111-1111-1111-111111111111",
          "Printers": [ { "PrinterId": "RCPT-01", "Type": "EscPosThermal" }, { "PrinterId": "FILE-01", "Type": "SaveToFile" } ],
          "PrintRouting": { "Rules": [ { "TransactionFlow": "Outbound", "Stage": "WbOut", "Outputs": [
            { "DocType": "WeighSlip", "PrinterId": "RCPT-01" }, { "DocType": "DeliveryNote", "PrinterId": "FILE-01" } ] } ] } } ] }
        """;

    [Fact]
    public async Task J24_reprint_asks_which_documents_when_the_record_has_several_and_prints_the_chosen_as_a_copy()
    {
        // These settings give line L1 one Outbound × WbOut rule with two outputs, so the reprint
        // has a choice to offer. Without them the record has no rule, as the last History test
        // shows.
        await using var host = await TestHost.StartAsync(userSettingsJson: TwoDocumentBridge);
        await host.SignInAsync();
        var history = host.Get<HistoryViewModel>();
        await history.OnNavigatedToAsync();
        // Picking EP-H03 by entry pass keeps the test independent of list order. It is the record
        // whose flow and stage match the rule above.
        history.SelectedItem = history.Items.Single(i => i.EntryPassCode == "EP-H03");
        var number = history.SelectedItem.WeighingNumber;

        // With two documents available, the command only opens the picker. Nothing is printed yet,
        // and Confirm stays disabled until a choice is ticked.
        await history.ReprintCommand.ExecuteAsync(null);
        Assert.True(history.IsReprintPickerOpen);
        Assert.Equal(["Delivery Note (WH)", "Weigh Slip"], history.ReprintChoices.Select(c => c.Label));
        Assert.False(history.ConfirmReprintCommand.CanExecute(null));
        Assert.Empty(host.Ui.Printed);

        // Ticking only the weigh slip means exactly one document goes out, to RCPT-01, the printer
        // the rule names for it. The delivery note to FILE-01 is skipped.
        history.ReprintChoices.Single(c => c.DocType == PrintDocType.WeighSlip).IsSelected = true;
        await history.ConfirmReprintCommand.ExecuteAsync(null);

        Assert.False(history.IsReprintPickerOpen);
        var (printer, doc, slip) = Assert.Single(host.Ui.Printed);
        Assert.Equal(("RCPT-01", PrintDocType.WeighSlip, number, "Bridge 1"), (printer, doc, slip.WeighingNumber, slip.WeighingLine));
        // The slip handed to the printer is marked as a reprint, and the ESC/POS text renders that
        // as the COPY banner.
        Assert.Contains("*** COPY ***", EscPosBuilder.BuildText(slip, doc, 48, PrintTextSize.Normal));
        // The count in the message is the number of documents printed: here 1 of the 2 offered.
        Assert.Contains(("Success", $"Reprinted: {number} (1 document(s))"), host.Ui.Messages);
    }

    [Fact]
    public async Task J25_history_download_reads_every_page_of_the_filter_into_the_workbook()
    {
        await using var host = await TestHost.StartAsync();
        // 501 more completed weighings today: with the 4 seeded this week, two requests of 500.
        var at = DateTime.UtcNow.AddMinutes(-5);
        // The 501 added weighings plus the 4 seeded make 505 matches. At 500 per page that is one
        // full page and one page of 5, hence exactly two page requests. Netto 12000 is Bruto 20000
        // minus Tare 8000.
        foreach (var n in Enumerable.Range(1, 501))
            host.Store.Weighings.Add(new Weighing
            {
                Number = $"T-XL-{n:000}", PassCode = "EP-H01", Status = "COMPLETED", WeighingDate = at, FirstServerAt = at, FirstAt = at,
                SecondAt = at, GateIn = "In", GateOut = "Out", Bruto = 20000, Tare = 8000, Netto = 12000,
            });
        await host.SignInAsync();
        // Built with ActivatorUtilities so a ClosedXmlWorkbookExporter is passed in alongside the
        // container's services, and the download writes a real file.
        var history = ActivatorUtilities.CreateInstance<HistoryViewModel>(host.Services, new ClosedXmlWorkbookExporter());
        await history.OnNavigatedToAsync();
        host.Ui.SaveFilePath = Path.Combine(TestHost.ConfigHome, "history.xlsx");
        // Clearing after navigation leaves only the download's own requests to count.
        host.Requests.Clear();

        await history.DownloadCommand.ExecuteAsync(null);

        // Exactly two paged requests: one more would read past the end, one fewer would truncate
        // the export.
        Assert.Equal(2, host.Requests.Count(r => r.Contains("get-pagination-data-list?Limit=500")));
        Assert.Contains(("Success", "505 row(s) saved to history.xlsx."), host.Ui.Messages);
        using var book = new XLWorkbook(host.Ui.SaveFilePath);
        var sheet = book.Worksheet("Weighing History");
        // Row 1 holds the headers, so 505 data rows end on row 506.
        Assert.Equal(506, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal(("Weighing No", "Net (kg)"), (sheet.Cell(1, 2).GetString(), sheet.Cell(1, 13).GetString()));
        // 505 distinct weighing numbers below the header show that no page was read twice.
        Assert.Equal(505, sheet.Column(2).CellsUsed().Skip(1).Select(c => c.GetString()).Distinct().Count());
        // 12000 is an added weighing's Netto, read back as a number rather than as text.
        Assert.Equal(12000, sheet.Cell(2, 13).GetDouble());
    }

    [Fact]
    public async Task J26_resend_to_KBS_asks_first_and_sends_only_when_confirmed()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        var history = host.Get<HistoryViewModel>();
        await history.OnNavigatedToAsync();
        history.SelectedItem = history.Items.Single(i => i.EntryPassCode == "EP-OUT-OPEN");
        // The resend command is disabled for the EP-OUT-OPEN record, so the rest of the test uses
        // EP-H02.
        Assert.False(history.ResendKbsCommand.CanExecute(null));
        history.SelectedItem = history.Items.Single(i => i.EntryPassCode == "EP-H02");
        var number = history.SelectedItem.WeighingNumber;

        // ConfirmAnswer scripts the reply to the next confirmation. Declining must leave the API
        // untouched.
        host.Ui.ConfirmAnswer = false;
        await history.ResendKbsCommand.ExecuteAsync(null);
        Assert.DoesNotContain(host.Requests, r => r.Contains("resend-kbs"));

        host.Ui.ConfirmAnswer = true;
        await history.ResendKbsCommand.ExecuteAsync(null);
        // The POST path carries the record's Dto.Id, not its weighing number. Assert.Single also
        // proves the declined attempt sent nothing.
        Assert.Single(host.Requests, r => r == $"POST /api/weighbridge/Weighing/{history.SelectedItem!.Dto.Id}/resend-kbs");
        // Both attempts asked first, so two confirmations name the weighing.
        Assert.Equal(2, host.Ui.Messages.Count(m => m.Kind == "Confirm" && m.Message.StartsWith($"Send {number} to KBS again?")));
        Assert.Contains(("Success", "Sent to KBS: " + number), host.Ui.Messages);
    }

    [Fact]
    public async Task J27_activity_lists_the_overrides_the_lanes_recorded_from_the_API_filtered_by_keyword()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        // Three lane events for one pass: a tare approval with a supervisor, then a plain tap and
        // a refused override, both without one.
        RecordAsALaneWould(host, ActivityKind.TareApproval, "EP-J27", "Shift Supervisor");
        RecordAsALaneWould(host, ActivityKind.Tap, "EP-J27", null);
        RecordAsALaneWould(host, ActivityKind.OverrideRefused, "EP-J27", null);
        // Waits until the store holds the two entries for EP-J27 that the list below is expected
        // to show.
        await UntilAsync(host, () => host.Store.Activity.Count(a => (string?)a["EntryPassCode"] == "EP-J27") == 2);
        var activity = host.Get<ActivityViewModel>();
        // A lower-case keyword against an upper-case pass shows that the filter ignores case.
        activity.Keyword = "ep-j27";

        await activity.OnNavigatedToAsync();

        Assert.False(activity.IsLocalOnly);
        // Only the two override kinds are listed, under their display names, and the Tap does not
        // appear. Order() keeps the check independent of the API's ordering.
        Assert.Equal(["Blocked", "Tare approved"], activity.Items.Select(i => i.Event).Order());
        // A supervisor-less event shows an empty string, from RecordAsALaneWould's null-to-empty
        // mapping.
        Assert.Equal(["", "Shift Supervisor"], activity.Items.Select(i => i.Supervisor).Order());
        Assert.Equal("2 events.", activity.CountSummary);
        // The list request asks the API for overrides only, scoped to the signed-in warehouse
        // WH01.
        Assert.Contains(host.Requests, r => r.Contains("WeighingActivityLog/list?") && r.Contains("overridesOnly=True") && r.Contains("warehouseCode=WH01"));
    }

    [Fact]
    public async Task J28_activity_download_writes_the_listed_events_to_a_workbook()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        RecordAsALaneWould(host, ActivityKind.PlateBypass, "EP-J28", "Shift Supervisor");
        await UntilAsync(host, () => host.Store.Activity.Any(a => (string?)a["EntryPassCode"] == "EP-J28"));
        // As in J25, the exporter is passed in so the saved file is real.
        var activity = ActivatorUtilities.CreateInstance<ActivityViewModel>(host.Services, new ClosedXmlWorkbookExporter());
        activity.Keyword = "EP-J28";
        // Searching first fills the list that the download then writes.
        await activity.SearchCommand.ExecuteAsync(null);
        host.Ui.SaveFilePath = Path.Combine(TestHost.ConfigHome, "activity.xlsx");

        await activity.DownloadCommand.ExecuteAsync(null);

        Assert.Contains(("Success", "1 row(s) saved to activity.xlsx."), host.Ui.Messages);
        using var book = new XLWorkbook(host.Ui.SaveFilePath);
        var row = book.Worksheet("Activity Record").Row(2);
        // WeightKg 9000 appears with a thousands separator and unit. "Body swapped" is the Note,
        // which is set only because a supervisor was given.
        Assert.Equal(("Bypass by supervisor", "EP-J28", "9,000 kg", "Shift Supervisor", "Body swapped"),
            (row.Cell(3).GetString(), row.Cell(4).GetString(), row.Cell(7).GetString(), row.Cell(9).GetString(), row.Cell(11).GetString()));
        // An empty third row means the single event fills the whole sheet.
        Assert.True(book.Worksheet("Activity Record").Row(3).IsEmpty());
    }

    [Fact]
    public async Task History_with_no_match_pages_nowhere_and_refuses_the_download_and_a_record_without_a_print_rule_prints_nothing()
    {
        // No settings JSON here, so the bridge has no print routing; the reprint at the end
        // depends on that.
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        var history = host.Get<HistoryViewModel>();
        history.Keyword = "NO-SUCH-TRUCK";
        await history.SearchCommand.ExecuteAsync(null);

        // Zero matches give zero pages, so neither paging command can run.
        Assert.Equal(("No records found.", 0), (history.StatusMessage, history.TotalPages));
        Assert.False(history.PrevPageCommand.CanExecute(null) || history.NextPageCommand.CanExecute(null));
        host.Ui.SaveFilePath = Path.Combine(TestHost.ConfigHome, "none.xlsx");
        await history.DownloadCommand.ExecuteAsync(null);
        Assert.Contains(("Warning", "Nothing to download for this filter."), host.Ui.Messages);
        // The download is refused before any file is written.
        Assert.False(File.Exists(host.Ui.SaveFilePath));

        // Clearing the filters brings back the seeded records, so EP-H03 can be picked.
        await history.ClearFiltersCommand.ExecuteAsync(null);
        history.SelectedItem = history.Items.Single(i => i.EntryPassCode == "EP-H03");
        // With no rule for the record's flow and stage, the picker never opens and the warning
        // names the missing pair.
        await history.ReprintCommand.ExecuteAsync(null);
        Assert.False(history.IsReprintPickerOpen);
        Assert.Contains(("Warning", $"Nothing printed for {history.SelectedItem.WeighingNumber}: no print routing rule for Outbound × WbOut — check Configuration → Print Routing."),
            host.Ui.Messages);
    }

    [Fact]
    public async Task Activity_falls_back_to_this_PCs_ledger_when_the_API_cannot_be_reached()
    {
        await using var host = await TestHost.StartAsync();
        await host.SignInAsync();
        // The server stops before the event is recorded, so the search cannot reach the API and
        // falls back to this PC's ledger.
        await host.Server.StopAsync();
        RecordAsALaneWould(host, ActivityKind.AllocationApproval, "EP-OFFLINE", "Shift Supervisor");
        var activity = host.Get<ActivityViewModel>();
        activity.Keyword = "EP-OFFLINE";

        await activity.SearchCommand.ExecuteAsync(null);

        Assert.True(activity.IsLocalOnly);
        Assert.Equal("Allocation approved", Assert.Single(activity.Items).Event);
        // The summary adds the offline note to the count, which uses the singular "event" for one.
        Assert.Equal("1 event. Showing this PC only — the weighbridge service could not be reached.", activity.CountSummary);
        activity.Keyword = "NOTHING-LIKE-THIS";
        await activity.SearchCommand.ExecuteAsync(null);
        // A search with no matches leaves an empty list, so the download is refused with the
        // "range" wording rather than History's "filter" wording.
        await activity.DownloadCommand.ExecuteAsync(null);
        Assert.Contains(("Warning", "Nothing to download for this range."), host.Ui.Messages);
    }

    /// <summary>What a lane's RecordActivity hands the activity log.</summary>
    private static void RecordAsALaneWould(TestHost host, ActivityKind kind, string entryPass, string? supervisor) =>
        host.Get<IActivityLog>().Record(new ActivityEvent
        {
            Kind = kind, BridgeId = 1, BridgeName = "Bridge 1", WarehouseCode = "WH01", Operator = "Weighbridge Operator",
            Supervisor = supervisor ?? string.Empty, EntryPassCode = entryPass, Plate = "B 2700 JT", WeightKg = 9000, Detail = kind + " at the lane.",
            Note = supervisor is null ? null : "Body swapped",
        });

    /// <summary>The activity log sends in the background; flushes until the stand-in holds what the test needs.</summary>
    private static async Task UntilAsync(TestHost host, Func<bool> done)
    {
        // At most 100 rounds, each a flush then a 20 ms pause, so the wait gives up after roughly
        // two seconds plus flush time.
        for (var i = 0; i < 100 && !done(); i++)
        {
            // The cast requires the container's IActivityLog to be an ApiActivityLog. Each round
            // awaits FlushAsync rather than relying on the background send alone.
            await ((ApiActivityLog)host.Get<IActivityLog>()).FlushAsync();
            await Task.Delay(20);
        }
        // Fails the test if the condition still does not hold after the last round.
        Assert.True(done());
    }
}
