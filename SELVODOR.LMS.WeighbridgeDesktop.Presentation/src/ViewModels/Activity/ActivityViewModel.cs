using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Activity;

/// <summary>
/// The weighbridge activity record — who did what, on which entry pass, and when. The server's log is
/// the shared record; the ledger on this computer is the offline fallback so the page still opens.
/// Activity: view the weighbridge activity record.
/// </summary>
public sealed partial class ActivityViewModel : ObservableObject, INavigationAware
{
    /// <summary>The sentinel filter value that shows every event regardless of kind.</summary>
    public const string AllEvents = "All events";

    private readonly IActivityLog _log;
    private readonly IWeighbridgeApiClient _api;
    private readonly ISessionStore _session;
    private readonly IWorkbookExporter _exporter;
    private readonly ISaveFileDialogService _saveFile;
    private readonly INotificationService _notification;
    private readonly ILogger<ActivityViewModel> _logger;

    public ActivityViewModel(IActivityLog log, IWeighbridgeApiClient api, ISessionStore session,
        IWorkbookExporter exporter, ISaveFileDialogService saveFile, INotificationService notification,
        ILogger<ActivityViewModel> logger)
    {
        _log = log;
        _api = api;
        _session = session;
        _exporter = exporter;
        _saveFile = saveFile;
        _notification = notification;
        _logger = logger;
    }

    /// <summary>Whether the list came from this computer's ledger because the service could not be read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountSummary))]
    private bool _isLocalOnly;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Whether the list has finished loading and shows nothing.</summary>
    public bool IsEmpty => !IsLoading && Items.Count == 0;
    /// <summary>
    /// The default range is the last seven days plus today. That is eight calendar days in all,
    /// since both ends are inclusive.
    /// </summary>
    [ObservableProperty]
    private DateTime? _dateFrom = DateTime.Today.AddDays(-7);

    [ObservableProperty]
    private DateTime? _dateTo = DateTime.Today;

    /// <summary>
    /// A plain-language line about what is on screen — how many, and whether only this PC answered.
    /// Re-read as the list changes or the source of the list switches.
    /// </summary>
    public string CountSummary
    {
        get
        {
            var summary = Items.Count switch
            {
                0 => "No events in this range.",
                1 => "1 event.",
                var n => $"{n} events."
            };

            // Say plainly it is not the shared record.
            return IsLocalOnly ? summary + " Showing this PC only — the weighbridge service could not be reached." : summary;
        }
    }
    [ObservableProperty]
    private string _keyword = string.Empty;

    /// <summary>
    /// IsEmpty and CountSummary are notified only when the collection is replaced. That is why
    /// every load assigns a new collection rather than adding to the old one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(CountSummary))]
    private ObservableCollection<ActivityRowViewModel> _items = new();

    /// <summary>
    /// Every visit to the page reloads the list with the filters as they currently stand.
    /// </summary>
    public Task OnNavigatedToAsync() => SearchAsync();

    /// <summary>
    /// Exports the listed events to a workbook, one column per field.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        if (Items.Count == 0)
        {
            _notification.ShowWarning("Nothing to download for this range.");
            return;
        }

        // The order of this list is the column order in the sheet.
        var columns = new System.Collections.Generic.List<ExportColumn<ActivityRowViewModel>>
        {
            new() { Header = "Date / Time", Value = r => r.At },
            new() { Header = "Line", Value = r => r.Line },
            new() { Header = "Event", Value = r => r.Event },
            new() { Header = "Entry Pass", Value = r => r.EntryPassCode },
            new() { Header = "Plate", Value = r => r.Plate },
            new() { Header = "Weighing No", Value = r => r.WeighingNumber },
            new() { Header = "Weight", Value = r => r.Weight },
            new() { Header = "Operator", Value = r => r.Operator },
            new() { Header = "Supervisor", Value = r => r.Supervisor },
            new() { Header = "Detail", Value = r => r.Detail },
            new() { Header = "Note", Value = r => r.Note }
        };

        // The suggested name is stamped to the minute in local time, so two downloads in the same
        // minute suggest the same file name.
        await SaveWorkbookAsync("Activity Record",
            $"activity-record-{System.DateTime.Now:yyyyMMdd-HHmm}.xlsx", columns, Items.ToList());
    }

    private async Task SaveWorkbookAsync<T>(string sheetName, string suggestedFileName,
        System.Collections.Generic.IReadOnlyList<ExportColumn<T>> columns, System.Collections.Generic.IReadOnlyList<T> rows)
    {
        var path = await _saveFile.ShowAsync("Download " + sheetName, suggestedFileName);
        // A cancelled dialog gives no path, so nothing is written and no message is shown.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            _exporter.Write(path, sheetName, columns, rows);
            _notification.ShowSuccess($"{rows.Count} row(s) saved to {System.IO.Path.GetFileName(path)}.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ActivityExport] Could not write {Path}", path);
            // A file still open in a spreadsheet program is a common reason the write fails, hence
            // the hint.
            _notification.ShowError("Could not save the file (" + ex.Message + "). Close it if it is already open, or pick another folder.");
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        IsLoading = true;
        try
        {
            // An empty date box means today.
            var from = (DateFrom ?? DateTime.Today).Date;
            // The end is pushed to the last tick of its day. A range ending on the 10th therefore
            // includes everything up to 23:59:59.9999999 on the 10th.
            var to = (DateTo ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);

            // Ask the live service first: it holds the shared record for the warehouse.
            try
            {
                // The bounds are local midnights converted to UTC. The attention and keyword
                // filters run here, after the fetch, not in the service.
                var fromServer = await _api.GetActivityAsync(from.ToUniversalTime(), to.ToUniversalTime(),
                    null, true, Warehouse(), 500, CancellationToken.None);

                IsLocalOnly = false;
                Items = new ObservableCollection<ActivityRowViewModel>(
                    fromServer.Select(ActivityRowViewModel.From).Where(Matches));
                return;
            }
            catch (Exception ex)
            {
                // The service is unreachable or could not be read: show this computer's own ledger instead.
                _logger.LogWarning("Activity: falling back to this PC's copy — {Message}", ex.Message);
                // The ledger is read by whole calendar days, so the end-of-day tick adjustment has
                // no effect on this path.
                IsLocalOnly = true;
                Items = new ObservableCollection<ActivityRowViewModel>(
                    _log.Read(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to))
                        .Select(e => new ActivityRowViewModel(e)).Where(Matches));
                return;
            }
        }
        catch (Exception ex)
        {
            // Reached when the ledger read itself fails. The screen is left empty rather than
            // still showing the previous list.
            _logger.LogError(ex, "Activity: could not read the record.");
            Items = new ObservableCollection<ActivityRowViewModel>();
        }
        finally
        {
            IsLoading = false;
            // IsLoading does not notify IsEmpty by itself, so both derived values are raised here.
            // This also runs after the early returns above.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountSummary));
        }
    }

    /// <summary>The warehouse the active session is confirmed for, trimmed; null when none is set.</summary>
    private string? Warehouse() => string.IsNullOrWhiteSpace(_session.WarehouseCode) ? null : _session.WarehouseCode.Trim();

    private bool Matches(ActivityRowViewModel row)
    {
        // Only events that need attention are listed; the keyword then narrows them by any text column.
        if (!row.NeedsAttention) return false;
        // A blank or whitespace-only keyword lists every event that needs attention.
        var term = Keyword.Trim();
        if (term.Length == 0) return true;
        return Contains(row.EntryPassCode, term)
            || Contains(row.Plate, term)
            || Contains(row.WeighingNumber, term)
            || Contains(row.Operator, term)
            || Contains(row.Supervisor, term)
            || Contains(row.Line, term)
            || Contains(row.Detail, term)
            || Contains(row.Note, term);
    }

    /// <summary>
    /// A missing field counts as empty text, so it never matches a non-empty term. The comparison
    /// ignores case.
    /// </summary>
    private static bool Contains(string? value, string term) => (value ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase);
}
