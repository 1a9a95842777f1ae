/*
 * Runs the weighing-history screen. LoadPageAsync sends the filters to the API client for one page
 * of 20 rows, scoped to the session warehouse and the gate area this PC serves, then replaces
 * Items and the paging counters with the server's reply. Download reads the same filter in batches
 * of 500 and passes every row to the workbook exporter. Reprint builds slip data from the selected
 * row's DTO. When the printer router wants more than one document, that slip waits in the pending
 * fields until the picker is confirmed or cancelled, and then PrintAsync routes it. IsLoading is
 * shared by loading, download, resend and print, and disables Reprint and Resend while it is true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;

/// <summary>
/// History &amp; reprint screen — filter by date range, keyword and mode, page through the results,
/// download them to a workbook, reprint slips and resend completed records to KBS.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject, INavigationAware
{
    private readonly IWeighbridgeApiClient _api;
    private readonly IPrinterRouter _printerRouter;
    /// <summary>
    /// LaneNameFor reads this list to turn a stored line id into a bridge name on reprinted slips.
    /// </summary>
    private readonly IReadOnlyList<BridgeConfig> _bridgeConfigs;
    private readonly INotificationService _notification;
    private readonly ILogger<HistoryViewModel> _logger;
    private readonly ISessionStore _session;
    /// <summary>
    /// Only ServesGateIn and ServesGateOut are read from these settings, through GateAreaFilter.
    /// </summary>
    private readonly AppSettings _appSettings;
    private readonly IWorkbookExporter _exporter;
    private readonly ISaveFileDialogService _saveFile;

    /// <summary>
    /// Rows per on-screen page. Downloads use their own larger batch in ReadEveryPageAsync.
    /// </summary>
    private const int PageSize = 20;

    public const string ResendKbsConfirmTitle = "Resend KBS";

    /// <summary>
    /// "All" is not an enum name, so LoadPageAsync and ReadEveryPageAsync map it, or any other
    /// unmatched text, to a null mode, which means no mode filter.
    /// </summary>
    public static IReadOnlyList<string> OperationModeOptions { get; } =
    [
        "All",
        nameof(OperationMode.Inbound),
        nameof(OperationMode.Outbound)
    ];

    // Filters: date range, keyword and operation mode.
    [ObservableProperty] private DateTime? _dateFrom = DateTime.Today.AddDays(-7);
    /// <summary>
    /// DateToEndOfDay widens this to 23:59:59 before every query, so records from the last day are
    /// included.
    /// </summary>
    [ObservableProperty] private DateTime? _dateTo = DateTime.Today;
    [ObservableProperty] private string _keyword = string.Empty;
    [ObservableProperty] private string _filterModeText = "All";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReprint))]
    private ObservableCollection<HistoryRowViewModel> _items = new();

    /// <summary>
    /// LoadPageAsync sets this to null on every load, so a row from a previous page can never stay
    /// selected for reprint or resend.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReprint))]
    [NotifyPropertyChangedFor(nameof(CanResendKbs))]
    [NotifyCanExecuteChangedFor(nameof(ReprintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResendKbsCommand))]
    private HistoryRowViewModel? _selectedItem;

    /// <summary>
    /// LoadPageAsync sets this from the server's reply rather than from the requested page, so the
    /// paging flags follow what the server actually returned.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrevPage))]
    [NotifyPropertyChangedFor(nameof(HasNextPage))]
    private int _currentPage = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextPage))]
    private int _totalPages = 1;

    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// The generated setter re-raises CanExecuteChanged only for Reprint and Resend. The paging
    /// commands are refreshed by hand at the end of LoadPageAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanReprint))]
    [NotifyPropertyChangedFor(nameof(CanResendKbs))]
    [NotifyCanExecuteChangedFor(nameof(ReprintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResendKbsCommand))]
    private bool _isLoading;

    [ObservableProperty] private string _statusMessage = string.Empty;

    // Choose which documents to reprint — opened from Reprint so nothing is printed without a say-so.
    [ObservableProperty] private bool _isReprintPickerOpen;
    [ObservableProperty] private string _reprintPickerTitle = string.Empty;

    /// <summary>One row per document, each with a checkbox — built when the picker opens.</summary>
    public ObservableCollection<ReprintChoiceViewModel> ReprintChoices { get; } = new();

    /// <summary>
    /// This is the slip waiting for the picker's confirmation. While it is null,
    /// ConfirmReprintAsync does nothing.
    /// </summary>
    private WeighmentSlipData? _pendingReprint;
    /// <summary>
    /// This is overwritten each time the picker opens and is used only for the messages and logs of
    /// the pending print.
    /// </summary>
    private string _pendingReprintNumber = string.Empty;

    /// <summary>
    /// Gate area this PC serves — "In" or "Out". Null when it serves both (or neither).
    /// </summary>
    private string? GateAreaFilter =>
        _appSettings.ServesGateIn == _appSettings.ServesGateOut
            ? null
            : _appSettings.ServesGateIn ? "In" : "Out";

    public HistoryViewModel(
        IWeighbridgeApiClient api,
        IPrinterRouter printerRouter,
        IReadOnlyList<BridgeConfig> bridgeConfigs,
        INotificationService notification,
        IWorkbookExporter exporter,
        ISaveFileDialogService saveFile,
        ILogger<HistoryViewModel> logger,
        ISessionStore session,
        IOptions<AppSettings> appOptions)
    {
        _api = api;
        _printerRouter = printerRouter;
        _bridgeConfigs = bridgeConfigs;
        _notification = notification;
        _exporter = exporter;
        _saveFile = saveFile;
        _logger = logger;
        _session = session;
        // IOptions.Value is read once here, so settings changed after construction are not seen by
        // this view model.
        _appSettings = appOptions.Value;
    }

    /// <summary>
    /// Example with TotalPages 3: page 1 enables only next, and page 3 enables only previous. An
    /// empty result reporting 0 pages leaves both false on page 1.
    /// </summary>
    public bool HasPrevPage => CurrentPage > 1;
    public bool HasNextPage => CurrentPage < TotalPages;

    public bool CanReprint => SelectedItem is not null && !IsLoading;

    // ---------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------

    [RelayCommand]
    private async Task SearchAsync()
    {
        // LoadPageAsync later overwrites CurrentPage with the page number the server reports.
        CurrentPage = 1;
        await LoadPageAsync(1);
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // These are the same defaults as the field initialisers: the last seven days through
        // today.
        DateFrom = DateTime.Today.AddDays(-7);
        DateTo = DateTime.Today;
        Keyword = string.Empty;
        FilterModeText = "All";
        await LoadPageAsync(1);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloads the page currently shown with the current filters, so edited filters apply
        // without jumping back to page 1.
        await LoadPageAsync(CurrentPage);
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // TotalCount comes from the last on-screen load, so this checks the results last shown,
        // not a fresh query.
        if (TotalCount == 0)
        {
            _notification.ShowWarning("Nothing to download for this filter.");
            return;
        }

        // Ask where to save first.
        var path = await _saveFile.ShowAsync(
            "Download History",
            $"weighing-history-{DateTime.Now:yyyyMMdd-HHmm}.xlsx");

        if (string.IsNullOrWhiteSpace(path))
        {
            return; // cancelled — keep the screen as it was
        }

        // IsLoading is raised only after the save dialog, so a cancelled dialog never disables the
        // other commands.
        IsLoading = true;
        StatusMessage = "Preparing the download…";
        try
        {
            var rows = await ReadEveryPageAsync();

            // Each column pairs a header with a getter on the row view model. The list order is
            // the column order in the workbook.
            var columns = new List<ExportColumn<HistoryRowViewModel>>
            {
                new() { Header = "Date / Time", Value = r => r.WeighingDate },
                new() { Header = "Weighing No", Value = r => r.WeighingNumber },
                new() { Header = "Entry Pass", Value = r => r.EntryPassCode },
                new() { Header = "Truck / Cont.", Value = r => r.TruckContainerNo },
                new() { Header = "Cargo Owner", Value = r => r.CargoOwner },
                new() { Header = "Item Product", Value = r => r.ItemProduct },
                new() { Header = "Mode", Value = r => r.ModeDisplay },
                new() { Header = "Type", Value = r => r.TypeDisplay },
                new() { Header = "Stage", Value = r => r.StageDisplay },
                new() { Header = "Status", Value = r => r.LoadingStatusDisplay },
                new() { Header = "Empty (kg)", Value = r => r.EmptyWeight },
                new() { Header = "Full (kg)", Value = r => r.FullWeight },
                new() { Header = "Net (kg)", Value = r => r.NetWeight },
                new() { Header = "Empty At", Value = r => r.EmptyWeightAt },
                new() { Header = "Full At", Value = r => r.FullWeightAt },
                new() { Header = "Remarks", Value = r => r.Remarks }
            };

            // The exporter runs only after every page has been read. Any failure while fetching or
            // writing lands in the catch below.
            _exporter.Write(path, "Weighing History", columns, rows);

            // The count comes from the rows actually read, which can differ from TotalCount if the
            // data changed or the row bound was reached.
            _notification.ShowSuccess($"{rows.Count} row(s) saved to {Path.GetFileName(path)}.");
            StatusMessage = $"Downloaded {rows.Count} record(s).";
        }
        catch (Exception ex)
        {
            // Usually the file is still open in Excel, or the folder isn't writable — say so plainly.
            _logger.LogWarning(ex, "History download failed for {Path}", path);
            // The exception text is shown to the operator alongside the advice.
            _notification.ShowError(
                "Could not save the file (" + ex.Message + "). Close it if it is already open, or pick another folder.");
            StatusMessage = "Download failed.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the whole filtered result, not just the page on screen — the user downloads what they
    /// searched for, not what fits in 20 rows. Bounded so a careless filter cannot run away.
    /// </summary>
    private async Task<List<HistoryRowViewModel>> ReadEveryPageAsync()
    {
        // Example: 1,234 matching rows take three requests of 500, 500 and 234. The loop stops
        // after page 3 because page reaches TotalPages.
        const int FetchPageSize = 500;   // rows per request
        // A hundred full batches reach this bound exactly, and the while condition then ends the
        // loop.
        const int MaxRows = 50000;       // safety bound for downloads

        // This is the same text-to-mode mapping as LoadPageAsync, so the download matches the
        // on-screen search.
        var mode = FilterModeText switch
        {
            nameof(OperationMode.Inbound) => OperationMode.Inbound,
            nameof(OperationMode.Outbound) => OperationMode.Outbound,
            _ => (OperationMode?)null
        };
        var rows = new List<HistoryRowViewModel>();
        var page = 1;

        while (rows.Count < MaxRows)
        {
            // The filters are the same as the on-screen search, including DateToEndOfDay,
            // warehouse and gate area, so the file holds what the search would page through.
            var result = await _api.GetHistoryAsync(page, FetchPageSize,
                DateFrom, DateToEndOfDay,
                string.IsNullOrWhiteSpace(Keyword) ? null : Keyword,
                mode,
                _session.WarehouseCode,
                GateAreaFilter);

            // An empty page ends the loop even if the server still reports more pages, so the loop
            // cannot spin on empty replies.
            if (result.Items.Count == 0)
            {
                break;
            }

            foreach (var item in result.Items)
            {
                rows.Add(new HistoryRowViewModel(item));
            }

            // The server reports how many pages this filter has — carry on until they are read.
            if (page >= result.TotalPages)
            {
                break;
            }

            page++;
        }

        // Reaching the bound only logs a warning. The file is still written with the rows read so
        // far.
        if (rows.Count >= MaxRows)
        {
            _logger.LogWarning("[HistoryExport] Stopped at {MaxRows} rows — narrow the filter to download the rest.", MaxRows);
        }

        return rows;
    }

    /// <summary>
    /// HasPrevPage is re-checked when LoadPageAsync calls NotifyCanExecuteChanged after each load.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPrevPage))]
    private async Task PrevPageAsync()
    {
        await LoadPageAsync(CurrentPage - 1);
    }

    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private async Task NextPageAsync()
    {
        await LoadPageAsync(CurrentPage + 1);
    }

    [RelayCommand(CanExecute = nameof(CanReprint))]
    private async Task ReprintAsync()
    {
        // The command can still be invoked after the selection was cleared, so the null case just
        // returns.
        if (SelectedItem is null)
        {
            return;
        }

        // This slip is rebuilt from the DTO held by the row, with no server call.
        var slip = BuildSlipData(SelectedItem.Dto);

        // When the record has more than one document, let the operator choose which to print;
        // otherwise the print happens straight away.
        var documents = ReprintableDocuments(slip);
        // With one document, or none, there is nothing to choose, so the slip goes to PrintAsync
        // and the router decides what to print.
        if (documents.Count > 1)
        {
            OpenReprintPicker(slip, SelectedItem.WeighingNumber, documents);
            return;
        }

        // Passing null for only asks the router for its full set of documents instead of a chosen
        // list.
        await PrintAsync(slip, SelectedItem.WeighingNumber, only: null);
    }

    /// <summary>
    /// True when a completed record is selected and nothing is loading.
    /// </summary>
    public bool CanResendKbs
    {
        get
        {
            // The selection is read once, so both checks use the same row.
            var row = SelectedItem;
            return row is not null && row.IsCompleted && !IsLoading;
        }
    }

    /// <summary>
    /// Asks the gateway to report the selected record to KBS again, after the operator confirms.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResendKbs))]
    private async Task ResendKbsAsync()
    {
        var row = SelectedItem;
        // The state is re-checked here because the command can run after the selection or its
        // status has changed.
        if (row is null || !row.IsCompleted)
        {
            return;
        }

        // Nothing is sent unless the operator answers Yes.
        var confirmed = await _notification.ShowConfirmAsync(
            $"Send {row.WeighingNumber} to KBS again?\n\n" +
            $"Truck: {row.TruckContainerNo}\n" +
            $"Net: {row.NetWeight:N0} kg",
            ResendKbsConfirmTitle, "Yes", "No");

        if (!confirmed)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // The record is identified to the API by the DTO's Id, not by its weighing number.
            var result = await _api.ResendKbsAsync(row.Dto.Id);

            // A reply that is not accepted shows the server's message as a warning. Exceptions go
            // to the catch and are shown as errors.
            if (result.Accepted)
            {
                _notification.ShowSuccess("Sent to KBS: " + row.WeighingNumber);
                _logger.LogInformation("Resent {WeighingNumber} to KBS", row.WeighingNumber);
            }
            else
            {
                _notification.ShowWarning(row.WeighingNumber +
                    " was not sent to KBS. " + result.Message);
                _logger.LogWarning("KBS resend not accepted for {WeighingNumber} — {Reason}",
                    row.WeighingNumber, result.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "KBS resend failed for {WeighingNumber}", row.WeighingNumber);
            _notification.ShowError("Resend KBS failed: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// True while at least one document is ticked in the reprint picker.
    /// </summary>
    public bool CanConfirmReprint => ReprintChoices.Any(c => c.IsSelected);

    /// <summary>
    /// The documents the printer router would produce for this record, in enum order.
    /// </summary>
    private IReadOnlyList<PrintDocType> ReprintableDocuments(WeighmentSlipData slip)
    {
        // The QR loyalty slip has its own eligibility check.
        return Enum.GetValues<PrintDocType>()
            .Where(d => d == PrintDocType.LoyaltyQr ? _printerRouter.WantsLoyaltyQr(slip) : _printerRouter.Wants(slip, d))
            .ToList();
    }

    /// <summary>
    /// Parks this record's slip data, builds one checkbox per document and shows the picker;
    /// nothing prints until the operator confirms.
    /// </summary>
    private void OpenReprintPicker(WeighmentSlipData slip, string weighingNumber, IReadOnlyList<PrintDocType> documents)
    {
        // Old handlers are detached before the list is cleared, so discarded choices stop calling
        // back into this view model.
        foreach (var old in ReprintChoices)
        {
            old.PropertyChanged -= OnReprintChoiceChanged;
        }
        ReprintChoices.Clear();

        foreach (var doc in documents)
        {
            var choice = new ReprintChoiceViewModel(doc);
            // Each tick or untick triggers OnReprintChoiceChanged, which keeps the confirm button
            // in step with the boxes.
            choice.PropertyChanged += OnReprintChoiceChanged;
            ReprintChoices.Add(choice);
        }

        // The slip and number are parked until ConfirmReprintAsync or CancelReprint.
        _pendingReprint = slip;
        _pendingReprintNumber = weighingNumber;
        ReprintPickerTitle = "Reprint " + weighingNumber;
        IsReprintPickerOpen = true;
        // Announced once for the fresh list, so the confirm button matches its starting state
        // before any box is touched.
        AnnounceReprintSelection();
    }

    /// <summary>Keeps the confirm command enabled only while at least one box is ticked.</summary>
    private void OnReprintChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        AnnounceReprintSelection();
    }

    private void AnnounceReprintSelection()
    {
        // CanConfirmReprint is computed, so it must be raised by hand together with the confirm
        // command's CanExecuteChanged.
        OnPropertyChanged(nameof(CanConfirmReprint));
        ConfirmReprintCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void SelectAllReprint()
    {
        // Each assignment raises PropertyChanged on that choice, so the confirm state is
        // re-announced once per choice.
        foreach (var choice in ReprintChoices) choice.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNoneReprint()
    {
        foreach (var choice in ReprintChoices) choice.IsSelected = false;
    }

    [RelayCommand]
    private void CancelReprint()
    {
        // The choices stay in the list until the picker next opens, when they are unhooked and
        // cleared.
        IsReprintPickerOpen = false;
        _pendingReprint = null;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmReprint))]
    private async Task ConfirmReprintAsync()
    {
        // With no parked slip, such as after a cancel, confirming prints nothing.
        if (_pendingReprint is null)
        {
            return;
        }

        // Example: of three documents, two ticked gives a list of those two. All three ticked
        // gives null, so the router prints its full set.
        var chosen = ReprintChoices.Where(c => c.IsSelected).Select(c => c.DocType).ToList();
        // Every document chosen is the same as leaving the question out.
        var only = chosen.Count == ReprintChoices.Count ? null : chosen;

        // The picker is closed and the pending slip cleared before the print is awaited, so a
        // second confirm finds nothing to print.
        var slip = _pendingReprint;
        IsReprintPickerOpen = false;
        _pendingReprint = null;

        await PrintAsync(slip, _pendingReprintNumber, only);
    }

    private async Task PrintAsync(
        WeighmentSlipData slip,
        string weighingNumber,
        IReadOnlyList<PrintDocType>? only)
    {
        IsLoading = true;
        try
        {
            // Jobs from each document are added up, so zero means nothing printed across all of
            // them.
            var jobs = 0;
            if (only is null)
            {
                jobs = await _printerRouter.RouteAsync(slip);
            }
            else
            {
                foreach (var doc in only)
                {
                    jobs += await _printerRouter.RouteAsync(slip, doc);
                }
            }

            // A total of zero is treated as a failure even though no exception was thrown.
            if (jobs == 0)
            {
                // Nothing printed — tell the operator the likely reason.
                var reason = _printerRouter.HasRuleFor(slip)
                    ? "every printer in the rule failed — check the printer and the log"
                    : $"no print routing rule for {slip.RoutingFlow} × {slip.Stage} — check Configuration → Print Routing";
                _notification.ShowWarning($"Nothing printed for {weighingNumber}: {reason}.");
                _logger.LogWarning("Reprint produced no output for {WeighingNumber} ({Flow} × {Gate}) — {Reason}",
                    weighingNumber, slip.RoutingFlow, slip.Stage, reason);
                return;
            }

            // The count shown is the number of jobs the router reported, not the number of
            // documents chosen.
            _notification.ShowSuccess($"Reprinted: {weighingNumber} ({jobs} document(s))");
            _logger.LogInformation("Reprinted {WeighingNumber} — {Count} document(s)", weighingNumber, jobs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reprint failed for {WeighingNumber}", weighingNumber);
            _notification.ShowError("Reprint failed: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ---------------------------------------------------------------
    // INavigationAware
    // ---------------------------------------------------------------

    public async Task OnNavigatedToAsync()
    {
        // Every visit reloads page 1 with the filters as they were left.
        await LoadPageAsync(1);
    }

    // ---------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------

    private async Task LoadPageAsync(int page)
    {
        IsLoading = true;
        StatusMessage = "Loading…";
        // The selection is cleared up front, and the IsLoading change disables Reprint and Resend
        // during the call.
        SelectedItem = null;

        try
        {
            var mode = FilterModeText switch
            {
                nameof(OperationMode.Inbound) => OperationMode.Inbound,
                nameof(OperationMode.Outbound) => OperationMode.Outbound,
                _ => (OperationMode?)null
            };

            // Scoped to the session's warehouse and the gate area this PC serves.
            var result = await _api.GetHistoryAsync(page, PageSize,
                DateFrom,
                DateToEndOfDay,
                string.IsNullOrWhiteSpace(Keyword) ? null : Keyword,
                mode,
                _session.WarehouseCode,
                GateAreaFilter);

            // Items is cleared only after the call returns, so a failed load leaves the previous
            // rows on screen.
            Items.Clear();
            foreach (var item in result.Items)
            {
                Items.Add(new HistoryRowViewModel(item));
            }

            // These three values come from the server's reply and feed the paging flags and the
            // Download check.
            CurrentPage = result.Page;
            TotalPages = result.TotalPages;
            TotalCount = result.Total;

            // Example: 45 records on page 3 of 3 gives "Showing 5 of 45 records (page 3 / 3)".
            StatusMessage = TotalCount == 0
                ? "No records found."
                : $"Showing {Items.Count} of {TotalCount} records (page {CurrentPage} / {TotalPages})";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "History load failed (page {Page})", page);
            // On failure the error text goes to the status line, and the paging values keep their
            // old values.
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;

            // CurrentPage and TotalPages notify only the properties HasPrevPage and HasNextPage,
            // so the paging commands are refreshed here, after success or failure.
            PrevPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
            ReprintCommand.NotifyCanExecuteChanged();
        }
    }

    private string LaneNameFor(Guid? lineId)
    {
        // A null line id, or one that matches no bridge configuration, gives an empty lane name.
        if (lineId is null)
        {
            return string.Empty;
        }
        var config = _bridgeConfigs.FirstOrDefault(b => b.LineId == lineId);
        return config?.BridgeName ?? string.Empty;
    }

    private WeighmentSlipData BuildSlipData(Core.Contracts.Dtos.WeighingHistoryDto dto)
    {
        // The stage decides the lane: the WbIn stage uses the bridge-in line, and every other
        // stage uses the bridge-out line.
        var stage = PrintStages.FromWeighingStatus(dto.Status);
        var lineId = stage == PrintStage.WbIn ? dto.BridgeInLineId : dto.BridgeOutLineId;

        // IsReprint marks the slip for the router and templates. The weights map empty to tare and
        // full to gross, and PrintedAt prefers the full-weight time, then the empty-weight time,
        // then the current UTC time.
        return new WeighmentSlipData
        {
            IsReprint = true,
            LineId = lineId,
            WeighingLine = LaneNameFor(lineId),

            EntryPassCode = dto.EntryPassCode,
            WeighingNumber = dto.WeighingNumber,
            SjExternal = dto.SjExternal,
            DocNo = dto.DocNo,
            DeliveryNo = dto.DeliveryNo,
            TruckContainerNo = dto.TruckContainerNo,
            Transporter = dto.Transporter,
            ItemProduct = dto.ItemProduct,
            CargoOwner = dto.CargoOwner,
            Packaging = dto.Packaging,
            Vessel = dto.Vessel,
            Project = dto.Project,
            Warehouse = dto.Warehouse,
            Location = dto.Location,
            Destination = dto.Destination,
            ConsigneeDestination = dto.ConsigneeDestination,
            Address = dto.Address,
            ShipTo = dto.ShipTo,
            QrEncryptedWeighingNo = dto.QrEncryptedWeighingNo,
            TargetWeightKg = dto.TargetWeightKg,
            LoyaltyQrEligible = dto.LoyaltyQrEligible,

            OperationMode = dto.OperationMode,
            Stage = stage,

            TareWeightKg = dto.EmptyWeight,
            TareWeightAt = dto.EmptyWeightAt,
            GrossWeightKg = dto.FullWeight,
            GrossWeightAt = dto.FullWeightAt,

            PrintedAt = dto.FullWeightAt ?? dto.EmptyWeightAt ?? DateTime.UtcNow,

            SelectedRefDocs = dto.SelectedRefDocs,
            SealNumber = dto.SealNumber,
            Remarks = dto.Remarks
        };
    }

    /// <summary>
    /// End of the "date to" day, inclusive (23:59:59).
    /// </summary>
    private DateTime? DateToEndOfDay => DateTo is null ? null : DateTo.Value.Date.AddDays(1).AddSeconds(-1);
}
