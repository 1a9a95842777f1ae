/*
 * Edits the logged-in warehouse's weighbridge lines and this PC's general settings, then saves the
 * lines to the LMS API and the settings to a per-user JSON file. Lines come from the startup list,
 * from LoadAsync (also run on every navigation and by Reset) or from TryAutoLoadOnStartupAsync.
 * Each editor is wired with the shared services when it joins BridgeEditors. Whenever the list or
 * a watched port field changes, RevalidatePorts recomputes the port errors and notes on every
 * editor. After each load, settings the server does not hold are overlaid from the local file.
 * SaveAsync deletes removed lines on the server, creates or updates the rest, writes the file,
 * pushes print settings to the running bridges and offers a restart.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows.Input;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class ConfigurationViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Per-user file under roaming application data. OverlayLocalOnlySettings reads it, and both
    /// PersistBridges and WriteToFile write it after creating its folder.
    /// </summary>
    private static readonly string UserSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELVODOR.LMS.WeighbridgeDesktop", "user-settings.json");

    /// <summary>
    /// Every read and write of the settings file uses these options, so enums are stored and read
    /// back as names rather than numbers, and the file stays indented for hand edits.
    /// </summary>
    private static readonly JsonSerializerOptions FileSerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IWeighbridgeApiClient _api;
    private readonly ISessionStore _session;
    /// <summary>
    /// Configured startup values, read only in the constructor to seed the general settings form.
    /// </summary>
    private readonly ApiSettings _apiDefaults;
    private readonly AppSettings _appDefaults;
    private readonly INotificationService _notification;
    private readonly IBridgePrintConfigUpdater _printConfigUpdater;
    private readonly IPrinterTester _printerTester;
    private readonly IGateTester _gateTester;
    private readonly ILineDeviceProbe _deviceProbe;
    /// <summary>
    /// Used only to look up each running line's scanner after a load.
    /// </summary>
    private readonly IBridgeService _bridges;
    private readonly IUiThreadDispatcher _uiThread;

    /// <summary>
    /// Printer and font names are read once in the constructor, and every editor gets the same
    /// lists, so they reflect what was installed when this view model was built.
    /// </summary>
    private readonly IReadOnlyList<string> _spoolerNames;

    private readonly IReadOnlyList<string> _fontNames;

    private readonly IInstalledPrinters _installedPrinters;

    /// <summary>
    /// Server ids of lines removed since the last load or the last completed delete pass. SaveAsync
    /// sends a delete for each one before pushing the remaining editors, and both loads drop the
    /// list.
    /// </summary>
    private readonly List<Guid> _deletedIds = new();

    /// Raised after a successful save when the operator chooses to restart.
    public Action? RequestRestart { get; set; }

    public ConfigurationViewModel(
        IWeighbridgeApiClient api,
        ISessionStore session,
        IOptions<ApiSettings> apiOptions,
        IOptions<AppSettings> appOptions,
        INotificationService notification,
        IBridgePrintConfigUpdater printConfigUpdater,
        IPrinterTester printerTester,
        IGateTester gateTester,
        ILineDeviceProbe deviceProbe,
        IBridgeService bridges,
        IUiThreadDispatcher uiThread,
        IInstalledPrinters installedPrinters,
        IInstalledFonts installedFonts,
        IReadOnlyList<BridgeConfig> startupBridges)
    {
        _api = api;
        _session = session;
        _apiDefaults = apiOptions.Value;
        _appDefaults = appOptions.Value;
        _notification = notification;
        _printConfigUpdater = printConfigUpdater;
        _printerTester = printerTester;
        _gateTester = gateTester;
        _deviceProbe = deviceProbe;
        _bridges = bridges;
        _uiThread = uiThread;
        _installedPrinters = installedPrinters;
        _spoolerNames = installedPrinters.GetNames();
        _fontNames = installedFonts.GetNames();

        BridgeLayoutOptions = Enum.GetValues<BridgeLayout>();
        WeighStageSelectionOptions = Enum.GetValues<WeighStageSelection>();
        LogLevelOptions = ["Debug", "Information", "Warning", "Error"];
        // UiScaleOptions must be filled before NearestUiScaleOption runs further down, because it
        // picks its result from this array.
        UiScaleOptions = [50, 60, 70, 80, 90, 100, 110, 120, 130, 140, 150];
        OperationModes = Enum.GetValues<OperationMode>();
        ScaleModes = Enum.GetValues<ScaleMode>();
        BaudRates = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
        DataBitOptions = [7, 8];
        ParityOptions = Enum.GetValues<ScaleParity>();
        StopBitOptions = Enum.GetValues<ScaleStopBits>();
        HandshakeOptions = Enum.GetValues<ScaleHandshake>();
        AlignmentModes = Enum.GetValues<AlignmentSensorMode>();
        AlignmentFailSafes = Enum.GetValues<AlignmentFailSafe>();
        PlateFailSafes = Enum.GetValues<PlateFailSafe>();
        PrinterTypes = Enum.GetValues<PrinterType>();
        PrinterConnections = Enum.GetValues<PrinterConnection>();
        // Gate areas are offered as enum names in text because editors hold LineGateArea as a
        // string, which SerialPortOwner parses back with ParseGateArea.
        LineGateAreas = [nameof(GateArea.In), nameof(GateArea.Out)];

        // Every editor, however it is made (startup configs, Load, auto-load, Add), is wired as it
        // joins the list, and the port checks rerun whenever the list or a watched field changes.
        BridgeEditors = new ObservableCollection<BridgeEditorViewModel>();
        // The handler is attached before the startup editors are added, so those editors go
        // through the same path as later ones. Editors leaving the list are unsubscribed, so their
        // later edits no longer trigger a revalidation.
        BridgeEditors.CollectionChanged += (_, e) =>
        {
            foreach (var editor in e.OldItems?.Cast<BridgeEditorViewModel>() ?? [])
                editor.PropertyChanged -= OnBridgeEditorPropertyChanged;
            foreach (var editor in e.NewItems?.Cast<BridgeEditorViewModel>() ?? [])
                Wire(editor);
            RevalidatePorts();
        };

        // ApiBaseUrl is set before any editor is added because Wire copies it into each editor's
        // LmsBaseUrl. The change hook fires here too, but over an empty list.
        ApiBaseUrl = _apiDefaults.BaseUrl ?? string.Empty;
        SelectedBridgeLayout = _appDefaults.BridgeLayout;
        ServesGateIn = _appDefaults.ServesGateIn;
        ServesGateOut = _appDefaults.ServesGateOut;
        WeighStageSelection = _appDefaults.WeighStageSelection;
        HealthProbeIntervalSeconds = _appDefaults.HealthProbeIntervalSeconds;
        LogMinimumLevel = _appDefaults.LogMinimumLevel;
        // A stored percentage that is not in the list is snapped to the nearest option, so the
        // dropdown always shows a valid choice.
        UiScalePercent = NearestUiScaleOption(_appDefaults.UiScalePercent);
        CompanyName = _appDefaults.CompanyName;

        // What this PC runs now, shown until a load from the API replaces it.
        foreach (var config in startupBridges)
            BridgeEditors.Add(BridgeEditorViewModel.FromConfig(config));
    }

    /// <summary>Hands an editor the services and lists it tests and edits with, and watches its ports.</summary>
    private void Wire(BridgeEditorViewModel editor)
    {
        editor.Api = _api;
        editor.GateTester = _gateTester;
        editor.DeviceProbe = _deviceProbe;
        editor.PrinterTester = _printerTester;
        editor.UiThread = _uiThread;
        // A snapshot of the current address. OnApiBaseUrlChanged keeps it in step on every listed
        // editor when the address is edited later.
        editor.LmsBaseUrl = ApiBaseUrl;
        editor.SpoolerNameOptions = _spoolerNames;
        editor.FontFamilyOptions = _fontNames;
        editor.PaperSizeLookup = _installedPrinters.GetPaperSizes;
        // This pairs with the unsubscribe in the CollectionChanged handler, so each editor is
        // subscribed once while it is in the list.
        editor.PropertyChanged += OnBridgeEditorPropertyChanged;
    }


    public ObservableCollection<BridgeEditorViewModel> BridgeEditors { get; }

    /// <summary>
    /// A new selection refreshes which detail pane shows and whether Remove is enabled. The partial
    /// hooks further down stop the old editor's scanner listening and run the new editor's device
    /// check.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBridgeFormVisible))]
    [NotifyPropertyChangedFor(nameof(ShowBridgePlaceholder))]
    [NotifyCanExecuteChangedFor(nameof(RemoveBridgeCommand))]
    private BridgeEditorViewModel? _selectedBridgeEditor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBridgeFormVisible))]
    [NotifyPropertyChangedFor(nameof(ShowBridgePlaceholder))]
    private bool _isGeneralSettingsActive;

    /// <summary>True when a line editor is selected and the general settings panel is not open.</summary>
    public bool IsBridgeFormVisible => SelectedBridgeEditor is not null && !IsGeneralSettingsActive;

    /// <summary>True when no line is selected and general settings are not open.</summary>
    public bool ShowBridgePlaceholder => SelectedBridgeEditor is null && !IsGeneralSettingsActive;

    /// <summary>Opens the shared general-settings form in the detail pane.</summary>
    [RelayCommand]
    private void SelectGeneralSettings()
    {
        // Clearing the selection leaves the flag alone, because OnSelectedBridgeEditorChanged
        // returns early on null. Only picking a line switches general settings off.
        SelectedBridgeEditor = null;
        IsGeneralSettingsActive = true;
    }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _apiBaseUrl;

    [ObservableProperty] private BridgeLayout _selectedBridgeLayout;

    [ObservableProperty] private bool _servesGateIn;
    [ObservableProperty] private bool _servesGateOut;

    [ObservableProperty] private WeighStageSelection _weighStageSelection;

    public WeighStageSelection[] WeighStageSelectionOptions { get; }
    [ObservableProperty] private int _healthProbeIntervalSeconds;
    [ObservableProperty] private string _logMinimumLevel;
    [ObservableProperty] private int _uiScalePercent;
    [ObservableProperty] private string _companyName;

    /// What the chosen percentage means, phrased for the operator.
    public string UiScaleSummary => $"The window lays itself out at {UiScalePercent}% on every PC, whatever Windows is set to.";

    /// The option closest to what is stored — so a hand-edited 137 still opens as a real choice.
    private int NearestUiScaleOption(int stored)
    {
        var wanted = UiScale.ClampPercent(stored);
        // If the clamp leaves a stored 137 unchanged, the result is 140 (3 away, against 7 for
        // 130). An exact midpoint such as 135 gives 130, because MinBy keeps the first minimum it
        // meets.
        return UiScaleOptions.MinBy(option => Math.Abs(option - wanted));
    }

    /// <summary>
    /// Only the enum's default value means the operator chooses; every other value is described as
    /// the server deciding.
    /// </summary>
    public string WeighStageSelectionSummary => WeighStageSelection != default
        ? "The server decides from the weighing's own state, and the operator scans straight away."
        : "The operator picks WB IN or WB OUT, and no entry pass can be scanned until they have.";

    /// <summary>
    /// When both flags are off, the last arm is taken as well, so that case reads the same as both
    /// flags on.
    /// </summary>
    public string GateAreaSummary => ServesGateIn switch
    {
        true when !ServesGateOut => "Weighment shows the In lanes only.",
        false when ServesGateOut => "Weighment shows the Out lanes only.",
        _ => "Weighment shows every lane."
    };

    #region Dropdown option lists

    public BridgeLayout[] BridgeLayoutOptions { get; }
    public string[] LogLevelOptions { get; }
    public int[] UiScaleOptions { get; }
    public IReadOnlyList<OperationMode> OperationModes { get; }
    public IReadOnlyList<ScaleMode> ScaleModes { get; }
    public IReadOnlyList<int> BaudRates { get; }
    public IReadOnlyList<int> DataBitOptions { get; }
    public IReadOnlyList<ScaleParity> ParityOptions { get; }
    public IReadOnlyList<ScaleStopBits> StopBitOptions { get; }
    public IReadOnlyList<ScaleHandshake> HandshakeOptions { get; }
    public IReadOnlyList<AlignmentSensorMode> AlignmentModes { get; }
    public IReadOnlyList<AlignmentFailSafe> AlignmentFailSafes { get; }
    public IReadOnlyList<PlateFailSafe> PlateFailSafes { get; }
    public IReadOnlyList<PrinterType> PrinterTypes { get; }
    public IReadOnlyList<PrinterConnection> PrinterConnections { get; }
    public IReadOnlyList<string> LineGateAreas { get; }

    #endregion

    #region Property change hooks

    /// <summary>
    /// This runs before the new value is stored, so SelectedBridgeEditor is still the outgoing
    /// editor. When a line is removed, that is the editor leaving the list, and its scanner
    /// listening stops.
    /// </summary>
    partial void OnSelectedBridgeEditorChanging(BridgeEditorViewModel? value)
    {
        SelectedBridgeEditor?.StopScannerListen();
    }

    partial void OnSelectedBridgeEditorChanged(BridgeEditorViewModel? value)
    {
        if (value is null) return;
        IsGeneralSettingsActive = false;

        // The command is used through ICommand so its CanExecute is honoured. When it reports
        // false, no device check runs on selection.
        ICommand checkDevices = value.CheckDevicesCommand;
        if (checkDevices.CanExecute(null))
            checkDevices.Execute(null);
    }

    partial void OnApiBaseUrlChanged(string value)
    {
        // Editors added later get the current address from Wire instead.
        foreach (var editor in BridgeEditors)
            editor.LmsBaseUrl = value;
    }

    /// <summary>
    /// The summaries are computed properties with no stored field, so each is re-announced from the
    /// hook of the field it reads.
    /// </summary>
    partial void OnServesGateInChanged(bool value) => OnPropertyChanged(nameof(GateAreaSummary));

    partial void OnServesGateOutChanged(bool value) => OnPropertyChanged(nameof(GateAreaSummary));

    partial void OnWeighStageSelectionChanged(WeighStageSelection value) => OnPropertyChanged(nameof(WeighStageSelectionSummary));

    partial void OnUiScalePercentChanged(int value) => OnPropertyChanged(nameof(UiScaleSummary));

    #endregion

    #region Relay commands

    [RelayCommand]
    private void AddBridge()
    {
        // Defaults follow the highest existing bridge number, not the count. After lines 1 and 2
        // this gives L03, scale port 5002, scanner port 6002 and gate port 5012.
        var nextBridgeId = BridgeEditors.Select(b => b.BridgeId).DefaultIfEmpty(0).Max() + 1;
        // Id stays null so SaveAsync creates the line with a POST and stores the returned id. The
        // scale, scanner and gate ports all step up by one per bridge number, and the gate default
        // sits ten above the scale default of the same line.
        var line = new BridgeEditorViewModel
        {
            Id = null,
            WarehouseCode = _session.WarehouseCode,
            LineGateArea = "Out",
            LineNo = $"L{nextBridgeId:D2}",
            BridgeId = nextBridgeId,
            BridgeName = $"Bridge {nextBridgeId}",
            IsEnable = true,
            ScaleMode = ScaleMode.Tcp,
            ScaleBaudRate = 9600,
            ScaleComPort = "COM1",
            ScaleTcpHost = "localhost",
            ScaleTcpPort = 5000 + nextBridgeId - 1,
            ScannerBindIp = "0.0.0.0",
            ScannerPort = 6000 + nextBridgeId - 1,
            GateTcpHost = "localhost",
            GateTcpPort = 5010 + nextBridgeId - 1,
            GateConnectTimeoutMs = 3000,
            GateAckTimeoutMs = 2000,
            GateOpenCommand = "OPEN\r\n",
            GateCloseCommand = "CLOSE\r\n",
            AlignmentMode = AlignmentSensorMode.None,
            AlignmentFailSafe = AlignmentFailSafe.AlwaysAllow,
        };

        // Adding wires the editor and reruns the port checks through CollectionChanged. Selecting
        // it then opens its form and starts its device check.
        BridgeEditors.Add(line);
        SelectedBridgeEditor = line;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveBridge))]
    private void RemoveBridge()
    {
        // A line that was never saved has no Id and is simply dropped, because the server has
        // nothing to delete.
        if (SelectedBridgeEditor is null) return;
        // Remember that this line is gone — the server must be told the same way Save
        // tells it about additions, or the line is back the moment the page reloads.
        if (SelectedBridgeEditor.Id is Guid removedId)
            _deletedIds.Add(removedId);

        // The index is taken before removal so the selection can move to the neighbour above.
        // Removing the third of three selects the second, removing the first selects the new
        // first, and emptying the list selects nothing.
        var removedIndex = BridgeEditors.IndexOf(SelectedBridgeEditor);
        BridgeEditors.Remove(SelectedBridgeEditor);
        SelectedBridgeEditor = BridgeEditors.Count > 0
            ? BridgeEditors[Math.Max(0, removedIndex - 1)]
            : null;
    }

    /// <summary>
    /// Re-queried on every selection change through NotifyCanExecuteChangedFor on the selection
    /// field.
    /// </summary>
    private bool CanRemoveBridge() => SelectedBridgeEditor is not null;

    [RelayCommand]
    private async Task SaveAsync(CancellationToken ct)
    {
        // The checks run in order and stop at the first problem with a single error message.
        // Nothing is sent to the server until every check passes.
        if (!_session.IsAuthenticated || string.IsNullOrEmpty(_session.WarehouseCode))
        {
            _notification.ShowError("Please log in and select a warehouse before saving configuration.", null);
            return;
        }

        // The bounds are inclusive: 2 and 60 pass, 1 and 61 are rejected.
        if (HealthProbeIntervalSeconds is < 2 or > 60)
        {
            _notification.ShowError("Health probe interval must be between 2 and 60 seconds.", null);
            return;
        }

        foreach (var editor in BridgeEditors)
        {
            // The scale port is checked only for TCP scales, because a serial scale uses
            // ScaleComPort instead. Gate and scanner ports are checked on every line.
            if (editor.ScaleMode == ScaleMode.Tcp && (editor.ScaleTcpPort is < 1 or > 65535))
            {
                _notification.ShowError($"{editor.BridgeName}: Scale TCP port must be 1–65535", null);
                return;
            }

            if (editor.GateTcpPort is < 1 or > 65535)
            { _notification.ShowError($"{editor.BridgeName}: Gate TCP port must be 1–65535", null); return; }

            if (editor.ScannerPort is < 1 or > 65535)
            { _notification.ShowError($"{editor.BridgeName}: Scanner port must be 1–65535", null); return; }

            if (string.IsNullOrWhiteSpace(editor.LineNo))
            { _notification.ShowError($"{editor.BridgeName}: Line No is required", null); return; }

            // The routing duplicate flag and its warning text both come from the editor itself.
            if (editor.HasPrintRoutingDuplicates)
            { _notification.ShowError($"{editor.BridgeName}: {editor.PrintRoutingWarning}", null); return; }
        }

        // Check for duplicate ports across bridges
        var scalePorts = new Dictionary<string, string>();
        // These maps record the first line to claim each host:port text, and a later line with the
        // same text is rejected with that first line's name. Keys compare exactly as typed, so
        // "localhost" and "LOCALHOST" count as different.
        var gatePorts = new Dictionary<string, string>();

        foreach (var editor in BridgeEditors)
        {
            // Scanner clashes are not recomputed here; the save reuses the error RevalidatePorts
            // last set on the editor.
            if (!string.IsNullOrEmpty(editor.ScannerPortError))
            {
                _notification.ShowError($"{editor.BridgeName}: {editor.ScannerPortError}. Change the port before saving.", null);
                return;
            }

            if (editor.ScaleMode == ScaleMode.Tcp)
            {
                var sKey = $"{editor.ScaleTcpHost}:{editor.ScaleTcpPort}";
                if (scalePorts.TryGetValue(sKey, out var sDup))
                { _notification.ShowError($"Scale {sKey} is already used by line '{sDup}'. Change the host/port before saving.", null); return; }
                scalePorts[sKey] = editor.BridgeName;
            }

            var gKey = $"{editor.GateTcpHost}:{editor.GateTcpPort}";
            if (gatePorts.TryGetValue(gKey, out var gDup))
            { _notification.ShowError($"Gate {gKey} is already used by line '{gDup}'. Change the host/port before saving.", null); return; }
            gatePorts[gKey] = editor.BridgeName;
        }

        // The finally block resets IsBusy whether the pushes succeed, fail or are cancelled.
        IsBusy = true;
        try
        {
            // 1) Lines deleted locally → remove them on the server first
            foreach (var deletedId in _deletedIds)
            {
                try
                {
                    // Deletes run first, and the first failure returns before any create or
                    // update. The list is cleared only after every delete call has returned, so a
                    // failed save keeps all the ids for the next attempt.
                    await _api.DeleteLineAsync(deletedId, ct);
                }
                catch (LmsApiException ex)
                {
                    _notification.ShowError($"Delete failed: {ex.Message}", null);
                    return;
                }
                catch (Exception ex)
                {
                    _notification.ShowError($"Delete failed: {ex.Message}", null);
                    return;
                }
            }
            _deletedIds.Clear();

            // 2) Push every editor — PUT existing ids, POST new (null) ones
            foreach (var editor in BridgeEditors)
            {
                try
                {
                    var dto = editor.ToRequestDto();

                    if (editor.Id is null)
                    {
                        // The new id is stored at once, so if a later line fails in this loop, the
                        // next save updates this line instead of creating it a second time.
                        var newId = await _api.CreateLineAsync(dto, ct);
                        editor.Id = newId;
                    }
                    else
                    {
                        await _api.UpdateLineAsync(editor.Id.Value, dto, ct);
                    }
                }
                catch (LmsApiException ex)
                {
                    _notification.ShowError($"{editor.BridgeName}: {ex.Message}", null);
                    return;
                }
                catch (Exception ex)
                {
                    _notification.ShowError($"{editor.BridgeName}: {ex.Message}", null);
                    return;
                }
            }

            // Reached only when every delete and push succeeded, so a server failure leaves the
            // local file and the running bridges unchanged. WriteToFile reports its own errors,
            // and the print update still follows a failed write.
            WriteToFile();
            ApplyPrintConfigToRunningBridges();
        }
        finally
        {
            IsBusy = false;
        }

        // The prompt comes after the finally block, so IsBusy is already false while the operator
        // decides.
        var choice = await _notification.ShowConfirmAsync(
            "Settings saved. Restart now to apply changes?",
            "Restart Required",
            "Restart now", "Later", null);
        // If no RequestRestart handler is set, choosing to restart does nothing further.
        if (choice) RequestRestart?.Invoke();
        else _notification.ShowSuccess("Settings saved — restart to apply", null);
    }

    #endregion

    #region INavigationAware

    public async Task OnNavigatedToAsync()
    {
        // Each visit to the page reloads from the server, replacing unsaved edits and pending
        // deletions once the API call succeeds.
        await LoadAsync(default);
    }

    #endregion

    #region Load

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        if (!_session.IsAuthenticated || string.IsNullOrEmpty(_session.WarehouseCode))
        {
            _notification.ShowError("Please log in and select a warehouse before loading configuration.", null);
            return;
        }

        IsBusy = true;
        try
        {
            // The editors are replaced only after GetLinesAsync returns, so a failed or cancelled
            // call keeps the current editors and pending deletions.
            var lines = await _api.GetLinesAsync(_session.WarehouseCode, ct);

            BridgeEditors.Clear();
            _deletedIds.Clear();

            // Each editor gets a running number from 1, in the order the server returns the lines.
            var num = 1;
            foreach (var dto in lines)
                BridgeEditors.Add(BridgeEditorViewModel.FromDto(dto, num++));

            // The overlay runs after every editor exists and before the first one is selected, so
            // that editor's device check already sees the local settings.
            OverlayLocalOnlySettings();
            SelectedBridgeEditor = BridgeEditors.Count > 0 ? BridgeEditors[0] : null;
        }
        catch (LmsApiException ex)
        {
            _notification.ShowError($"Failed to load configuration: {ex.Message}", null);
        }
        catch (Exception ex)
        {
            _notification.ShowError($"Load error: {ex.Message}", null);
        }
        finally
        {
            IsBusy = false;
        }
        // The running lines' scanners, for Listen, after every load (arrival, Load, Reset) that made
        // new editors. Looked up only here, once startup has built the lines from the final list;
        // asking earlier would build them from the list before auto-load.
        foreach (var editor in BridgeEditors) editor.Scanner = _bridges.GetScanner(editor.BridgeId);
    }

    [RelayCommand]
    private async Task ResetAsync(CancellationToken ct = default) => await LoadAsync(ct);

    #endregion

    private void ApplyPrintConfigToRunningBridges()
    {
        foreach (var editor in BridgeEditors)
        {
            // Each running bridge is addressed by its bridge number and receives its full printer
            // list and routing rules, converted from the editor.
            _printConfigUpdater.ApplyPrintConfig(
                editor.BridgeId,
                editor.Printers.Select(p => p.ToConfig()).ToList(),
                new PrintRoutingConfig { Rules = editor.PrintRoutingRules.Select(r => r.ToConfig()).ToList() });
        }
    }

    /// <summary>
    /// Carries settings the server does not hold — IsEnable, the LPR plate definitions,
    /// printers, alignment sensor — from the previous local snapshot into the freshly loaded lines.
    /// </summary>
    private void OverlayLocalOnlySettings()
    {
        try
        {
            // A missing file, or a file without a Bridges property, leaves the loaded lines
            // untouched.
            if (!File.Exists(UserSettingsPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(UserSettingsPath));
            if (!doc.RootElement.TryGetProperty("Bridges", out var bridgesEl)) return;

            // Only the Bridges element is deserialized, so the other sections of the file may have
            // any shape.
            var prev = JsonSerializer.Deserialize<List<BridgeConfig>>(bridgesEl.GetRawText(), FileSerializerOptions);
            if (prev is null) return;

            foreach (var editor in BridgeEditors)
            {
                // IsEnable is matched by server line id, so a line without an id keeps its own
                // value. Plate, printer and sensor settings are matched by bridge number instead,
                // so they go to whichever loaded line holds that number.
                var match = editor.Id is null ? null : prev.FirstOrDefault(b => b.LineId == editor.Id);
                if (match is not null)
                {
                    editor.IsEnable = match.IsEnable;
                }

                var savedByNumber = prev.FirstOrDefault(b => b.BridgeId == editor.BridgeId);
                if (savedByNumber is not null)
                {
                    editor.ApplyPlateConfig(savedByNumber.PlateRecognizer);
                    editor.ApplyLocalPrinterSettings(savedByNumber.Printers);
                    editor.ApplyLocalSensorSettings(savedByNumber.AlignmentSensor);
                }
            }
        }
        catch
        {
            // A malformed snapshot must never block the load — the defaults stand.
        }
    }

    /// <summary>
    /// Loads the server's lines, overlays their local-only settings, persists the result to
    /// user-settings.json, and returns the persisted list.
    /// </summary>
    public async Task<IReadOnlyList<BridgeConfig>> TryAutoLoadOnStartupAsync(CancellationToken ct = default)
    {
        // Unlike LoadAsync, only the warehouse is checked, and problems are logged rather than
        // shown to the operator.
        if (string.IsNullOrWhiteSpace(_session.WarehouseCode))
        {
            Serilog.Log.Warning("[Startup auto-load] No warehouse in session — skipping bridge auto-load.");
            return [];
        }
        try
        {
            var lines = await _api.GetLinesAsync(_session.WarehouseCode, ct);
            Serilog.Log.Information("[Startup auto-load] Warehouse {Warehouse}: API returned {Count} line(s).",
                _session.WarehouseCode, lines?.Count ?? 0);
            // A null or empty result returns an empty list and leaves the editors and the file
            // unchanged.
            if (lines is null || lines.Count == 0) return [];

            BridgeEditors.Clear();
            _deletedIds.Clear();
            var num = 1;
            foreach (var dto in lines)
                BridgeEditors.Add(BridgeEditorViewModel.FromDto(dto, num++));
            OverlayLocalOnlySettings();

            // Built after the overlay, so both the file and the returned list carry the server
            // fields and the local-only settings.
            var merged = BridgeEditors.Select(b => b.ToConfig()).ToList();
            PersistBridges(merged);
            Serilog.Log.Information("[Startup auto-load] Persisted {Count} bridge(s) to user-settings.json.", merged.Count);
            return merged;
        }
        catch (Exception ex)
        {
            // Any failure, including a write error in PersistBridges, is logged and yields an
            // empty list. By then the editors may already have been replaced.
            Serilog.Log.Error(ex, "[Startup auto-load] Failed to load bridges from the API.");
            return [];
        }
    }

    /// Writes the bridge list into user-settings.json, preserving its other top-level keys.
    private static void PersistBridges(IReadOnlyList<BridgeConfig> bridges)
    {
        System.Text.Json.Nodes.JsonObject? root = null;
        if (File.Exists(UserSettingsPath))
        {
            // An unreadable file, or one whose root is not a JSON object, is replaced by a new
            // object holding only Bridges. A readable object keeps its other keys and has only
            // Bridges overwritten.
            try { root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(UserSettingsPath)) as System.Text.Json.Nodes.JsonObject; }
            catch { root = null; }
        }
        root ??= new System.Text.Json.Nodes.JsonObject();
        root["Bridges"] = System.Text.Json.JsonSerializer.SerializeToNode(bridges, FileSerializerOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsPath)!);
        File.WriteAllText(UserSettingsPath, root.ToJsonString(FileSerializerOptions));
    }

    /// <summary>
    /// Only changes to these properties rerun the port checks. Names are matched ordinally against
    /// what the editor raises.
    /// </summary>
    private static readonly HashSet<string> PortWatchProps = new(StringComparer.Ordinal)
    {
        nameof(BridgeEditorViewModel.ScannerPort), nameof(BridgeEditorViewModel.ScannerBindIp),
        nameof(BridgeEditorViewModel.ScaleTcpPort), nameof(BridgeEditorViewModel.ScaleTcpHost),
        nameof(BridgeEditorViewModel.ScaleMode),
        nameof(BridgeEditorViewModel.GateTcpPort), nameof(BridgeEditorViewModel.GateTcpHost),
    };

    private void OnBridgeEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && PortWatchProps.Contains(e.PropertyName))
            RevalidatePorts();
    }

    /// <summary>
    /// Cross-field validation — each line's scale and gate endpoints against every other line's,
    /// the scanner listeners against each other and against what this PC already serves,
    /// and the note on a serial scale port that another line here reads too.
    /// </summary>
    private void RevalidatePorts()
    {
        // The two use maps count how many lines share each host:port text. servedHere maps a port
        // to the first local scale or gate on it; TryAdd keeps later ones from overwriting it.
        var scaleUses = new Dictionary<string, int>();
        var gateUses = new Dictionary<string, int>();
        var servedHere = new Dictionary<int, string>();

        foreach (var editor in BridgeEditors)
        {
            if (editor.ScaleMode == ScaleMode.Tcp)
            {
                var scaleKey = $"{editor.ScaleTcpHost}:{editor.ScaleTcpPort}";
                scaleUses[scaleKey] = scaleUses.TryGetValue(scaleKey, out var scaleCount) ? scaleCount + 1 : 1;
                if (LocalNetwork.IsThisMachine(editor.ScaleTcpHost))
                    servedHere.TryAdd(editor.ScaleTcpPort, $"the scale of line '{editor.BridgeName}'");
            }

            var gateKey = $"{editor.GateTcpHost}:{editor.GateTcpPort}";
            gateUses[gateKey] = gateUses.TryGetValue(gateKey, out var gateCount) ? gateCount + 1 : 1;
            if (LocalNetwork.IsThisMachine(editor.GateTcpHost))
                servedHere.TryAdd(editor.GateTcpPort, $"the gate of line '{editor.BridgeName}'");
        }

        // The scanner checks run against the local ports collected above. For example, a scanner
        // listening on 5000 gets "already the scale of line ..." when another line's scale is on
        // port 5000 at a host that IsThisMachine accepts.
        RevalidateScannerWarnings(BridgeEditors, servedHere);

        foreach (var editor in BridgeEditors)
        {
            // Every line sharing a key is flagged, not just the later one: two lines both at
            // localhost:5000 both get the error.
            editor.ScalePortError = editor.ScaleMode == ScaleMode.Tcp
                && scaleUses.TryGetValue($"{editor.ScaleTcpHost}:{editor.ScaleTcpPort}", out var scaleCount)
                && scaleCount > 1
                    ? $"Port {editor.ScaleTcpPort} is already used by another line"
                    : null;

            // PcMode builds a fresh snapshot of the general settings for each editor in this loop.
            var sharedWith = SerialPortOwner(editor, BridgeEditors, PcMode());
            editor.ScaleComPortNote = sharedWith is not null
                ? $"Shared with line '{sharedWith}' on this PC — both read this one indicator. Narrow this PC under PC Mode if they are different weighbridges."
                : null;

            editor.GatePortError = gateUses.TryGetValue($"{editor.GateTcpHost}:{editor.GateTcpPort}", out var gateCount)
                && gateCount > 1
                    ? $"Port {editor.GateTcpPort} is already used by another line"
                    : null;
        }
    }

    /// <summary>
    /// Sets each listening scanner's bind-address warning and port error: a clash with another
    /// line's listener, or with a port this PC already serves (<paramref name="servedHere"/>).
    /// </summary>
    public static void RevalidateScannerWarnings(
        IReadOnlyList<BridgeEditorViewModel> lines, IReadOnlyDictionary<int, string>? servedHere = null)
    {
        foreach (var line in lines)
        {
            // Lines not in Server mode have both their warning and their error cleared, whatever
            // their port.
            var listens = line.ScannerMode == ScannerConnectionMode.Server;
            line.ScannerBindIpWarning = listens ? BindIpWarning(line.ScannerBindIp) : null;

            // Compares against the other lines by reference and names the first line that clashes.
            var clash = listens
                ? lines.FirstOrDefault(other => other != line && ScannerListenersCollide(other, line))
                : null;

            // A clash with another line takes priority. servedHere is consulted only when no line
            // clashes, and only when it was supplied.
            line.ScannerPortError = clash is not null
                ? $"Port {line.ScannerPort} is already used by line '{clash.BridgeName}'"
                : listens && servedHere is not null && servedHere.TryGetValue(line.ScannerPort, out var use)
                    ? $"Port {line.ScannerPort} is already {use} on this PC"
                    : null;
        }
    }

    /// <summary>
    /// A snapshot of the general settings as currently edited. WriteToFile uses it for the file,
    /// and SerialPortOwner uses it as the PC mode.
    /// </summary>
    private AppSettings CurrentAppSettings() => new()
    {
        BridgeLayout = SelectedBridgeLayout,
        HealthProbeIntervalSeconds = HealthProbeIntervalSeconds,
        CompanyName = CompanyName,
        LogMinimumLevel = LogMinimumLevel,
        UiScalePercent = UiScalePercent,
        ServesGateIn = ServesGateIn,
        ServesGateOut = ServesGateOut,
        WeighStageSelection = WeighStageSelection,
    };

    private AppSettings PcMode() => CurrentAppSettings();

    /// <summary>
    /// The name of another enabled line served here that reads the same serial scale port,
    /// or null when the line does not read a serial scale here or nothing shares its port.
    /// </summary>
    public static string? SerialPortOwner(
        BridgeEditorViewModel line, IReadOnlyList<BridgeEditorViewModel> all, AppSettings pcMode)
    {
        // A line that is disabled, not serial, has a blank port or lies outside this PC's served
        // area never reports a sharer.
        if (!ServesSerialScaleHere(line)) return null;

        return all.FirstOrDefault(SharesSerialPortWith)?.BridgeName;

        bool SharesSerialPortWith(BridgeEditorViewModel other) =>
            other != line
            && ServesSerialScaleHere(other)
            && string.Equals(TrimmedScaleComPort(other), TrimmedScaleComPort(line), StringComparison.OrdinalIgnoreCase);

        bool ServesSerialScaleHere(BridgeEditorViewModel b) =>
            b.IsEnable
            && b.ScaleMode == ScaleMode.Serial
            && TrimmedScaleComPort(b).Length > 0
            && pcMode.Serves(BridgeEditorViewModel.ParseGateArea(b.LineGateArea));

        static string TrimmedScaleComPort(BridgeEditorViewModel b) => (b.ScaleComPort ?? string.Empty).Trim();
    }

    private static bool ScannerListenersCollide(BridgeEditorViewModel a, BridgeEditorViewModel b)
    {
        // Listeners on different ports never collide, and neither does a pair where either side is
        // not listening.
        if (a.ScannerPort != b.ScannerPort) return false;
        if (a.ScannerMode != ScannerConnectionMode.Server || b.ScannerMode != ScannerConnectionMode.Server) return false;

        // Two specific addresses collide only when they are equal after trimming, ignoring case.
        // If either side is a wildcard bind, it covers every interface and collides with any
        // listener on that port.
        if (!LocalNetwork.IsWildcardBind(a.ScannerBindIp) && !LocalNetwork.IsWildcardBind(b.ScannerBindIp))
            return string.Equals((a.ScannerBindIp ?? string.Empty).Trim(), (b.ScannerBindIp ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);

        return true;
    }

    private static string? BindIpWarning(string? bindIp)
    {
        var trimmed = (bindIp ?? string.Empty).Trim();
        // A blank bind address gets no warning.
        if (trimmed.Length == 0) return null;

        if (!IPAddress.TryParse(trimmed, out var address))
            return $"'{trimmed}' is not an IP address — the scanner will listen on 0.0.0.0 instead";

        // An address this PC can bind needs no warning.
        if (LocalNetwork.IsBindable(address)) return null;

        return $"{address} belongs to another machine, and this app can only listen on an address this "
            + "PC holds — the scanner dials in to it. Use 0.0.0.0 to accept on any interface"
            + OwnAddressList() + ".";
    }

    private static string OwnAddressList()
    {
        var own = LocalNetwork.OwnAddresses();
        // When no own addresses are found, the clause is left out and the message ends right after
        // "any interface".
        return own.Count != 0
            ? ", or one of this PC's own: " + string.Join(", ", own)
            : string.Empty;
    }

    private void WriteToFile()
    {
        try
        {
            // Unlike PersistBridges, this rewrites the whole file from the lines, the API base URL
            // and the general settings, so keys outside those sections are not kept.
            var document = new SettingsDocument<List<BridgeConfig>, ApiSection<string>, AppSettings>(
                BridgeEditors.Select(b => b.ToConfig()).ToList(),
                new ApiSection<string>(ApiBaseUrl),
                CurrentAppSettings());
            Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsPath)!);
            File.WriteAllText(UserSettingsPath, JsonSerializer.Serialize(document, FileSerializerOptions));
        }
        catch (Exception ex)
        {
            // The error is shown rather than thrown, so SaveAsync goes on to the print update and
            // the restart prompt even after a failed write.
            _notification.ShowError($"Failed to write local settings file: {ex.Message}", null);
        }
    }
}
