/*
 * Starts the in-process LMS server on a free local port and builds the program's service container
 * against it, then records what the program does. StartAsync resets the user-settings file, points
 * ApiSettings:BaseUrl at the server, and adds a Recorder to every factory-made HttpClient. It then
 * registers one FakeUi instance under each of its interfaces, together with a printer factory.
 * Tests read Requests, Ui and the server-side Store to check outcomes. DisposeAsync tears the
 * container down before the server.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LmsServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Plate;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;

/// <summary>Tests that start a <see cref="TestHost"/> share one app-data folder, so they run one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class TestHostCollection { public const string Name = "TestHost"; }

/// <summary>
/// The LMS API stand-in started in-process, and the program's own services joined by
/// <c>AddWeighbridgeCore</c> against it, with <see cref="FakeUi"/> in place of what the app adds.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>Per-process app-data folder (XDG_CONFIG_HOME), so no test touches the user's own settings.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), $"wb-tests-{Environment.ProcessId}");
    public static string UserSettingsPath => Path.Combine(ConfigHome, "SELVODOR.LMS.WeighbridgeDesktop", "user-settings.json");

    /// <summary>
    /// Runs once when the test assembly loads, before any test code. On Linux, .NET resolves the
    /// application-data folder from XDG_CONFIG_HOME, so every later settings read or write lands
    /// under ConfigHome.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempAppData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Removes the folder when the process exits; an IOException, for example from a file still
        // held open, is swallowed so exit isn't disrupted.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(ConfigHome, true); } catch (IOException) { } };
    }

    public WebApplication Server { get; private init; } = null!;
    public string BaseUrl { get; private init; } = "";
    /// <summary>
    /// Settable rather than init-only, because the provider can only be built after the host object
    /// exists: the Recorder lambda captures host.Requests.
    /// </summary>
    public ServiceProvider Services { get; private set; } = null!;
    public FakeUi Ui { get; } = new();
    /// <summary>"METHOD /path?query" of every request the program's HTTP clients sent.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>
    /// Resolved from the server's own container, so tests can seed or inspect server data directly.
    /// </summary>
    public Store Store => Server.Services.GetRequiredService<Store>();
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <param name="appConfig">Extra program configuration, e.g. <c>["AppSettings:ServesGateIn"] = "false"</c>.</param>
    /// <param name="userSettingsJson">A user-settings.json to start from (none by default).</param>
    public static async Task<TestHost> StartAsync(IDictionary<string, string?>? serverSettings = null,
        IDictionary<string, string?>? appConfig = null, string? userSettingsJson = null)
    {
        // Port 0 lets the OS pick a free port; the returned baseUrl carries the real one.
        var (server, baseUrl) = await LmsServerApp.StartAsync("http://127.0.0.1:0", serverSettings);
        // The directory must exist first, because File.Delete throws DirectoryNotFoundException
        // when the folder is missing. It does not throw when only the file is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsPath)!);
        // Clears any settings file left by an earlier test in this process, so each host starts
        // from userSettingsJson or from nothing.
        File.Delete(UserSettingsPath);
        if (userSettingsJson is not null) File.WriteAllText(UserSettingsPath, userSettingsJson);
        // Later sources win, so an appConfig entry for ApiSettings:BaseUrl would override the
        // server URL.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:BaseUrl"] = baseUrl })
            .AddInMemoryCollection(appConfig ?? new Dictionary<string, string?>())
            .Build();
        var host = new TestHost { Server = server, BaseUrl = baseUrl };
        var services = new ServiceCollection().AddLogging();
        // Applies to every client built through IHttpClientFactory, so each outgoing request is
        // logged before it is sent.
        services.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new Recorder(host.Requests)));
        services.AddWeighbridgeCore(configuration);
        // Registered after AddWeighbridgeCore: with Microsoft DI the last registration of a
        // service type is the one GetRequiredService returns. These entries therefore win over any
        // earlier ones for the same interfaces.
        foreach (var contract in typeof(FakeUi).GetInterfaces())
            services.AddSingleton(contract, host.Ui);
        Func<PrinterConfig, IPrinter> printers = config => new FakeUi.Printer(host.Ui, config);
        // Every PrinterConfig yields a new Printer, and all of them write into the same Ui.Printed
        // queue, tagged with config.PrinterId.
        services.AddSingleton(printers);
        services.AddSingleton<IPlateAttemptStore, JsonPlateAttemptStore>();
        host.Services = services.BuildServiceProvider();
        return host;
    }

    /// <summary>Signs in through the login screen's own command, then picks the warehouse.</summary>
    public async Task SignInAsync(string username = "operator", string password = "password123", string warehouse = "WH01")
    {
        // The view model is disposed as soon as sign-in ends; the session store keeps the
        // authenticated state.
        using (var login = Get<LoginViewModel>())
        {
            login.Username = username;
            login.Password = password;
            await login.LoginCommand.ExecuteAsync(null);
            // Fails the test immediately, and the message includes the login screen's own error
            // text.
            if (!Get<ISessionStore>().IsAuthenticated) throw new InvalidOperationException("Sign-in failed: " + login.ErrorMessage);
        }
        // The warehouse's display name comes from the server's Store, so it matches what the
        // server holds.
        Get<ISessionStore>().SetWarehouse(warehouse, Store.WarehouseName(warehouse));
    }

    public async ValueTask DisposeAsync()
    {
        // The program's services are disposed while the server is still running.
        await Services.DisposeAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
    }

    private sealed class Recorder(ConcurrentQueue<string> log) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Logs only the method and the path plus query string; host, headers and body are not
            // kept. RequestUri being null gives an empty path.
            log.Enqueue($"{request.Method} {request.RequestUri?.PathAndQuery}");
            return base.SendAsync(request, ct);
        }
    }
}

/// <summary>What the app's windows would do: records messages, navigation and prints; dialogs answer as set.</summary>
public sealed class FakeUi : INotificationService, IUiThreadDispatcher, INavigationService, ISaveFileDialogService,
    IWorkbookExporter, IPlateBypassDialogService, ITareApprovalDialogService, ISupervisorApprovalDialogService,
    IAllocationLimitDialogService
{
    /// <summary>
    /// Kind is one of Success, Error, Warning or Confirm.
    /// </summary>
    public ConcurrentQueue<(string Kind, string Message)> Messages { get; } = new();
    public ConcurrentQueue<(string PrinterId, PrintDocType DocType, WeighmentSlipData Slip)> Printed { get; } = new();
    public bool ConfirmAnswer { get; set; }
    public string? SaveFilePath { get; set; }
    /// <summary>
    /// Unless a test sets them, the plate and tare dialogs return null and the supervisor dialog
    /// returns no approval.
    /// </summary>
    public Func<PlateBypassResult> PlateBypass { get; set; } = () => null!;
    public Func<TareApprovalResult> TareApproval { get; set; } = () => null!;
    public Func<SupervisorApprovalResult?> SupervisorApproval { get; set; } = () => null;
    /// <summary>
    /// Defaults to the enum's zero value.
    /// </summary>
    public AllocationLimitChoice AllocationLimit { get; set; }
    /// <summary>
    /// Holds only the most recent view key.
    /// </summary>
    public string? CurrentView { get; private set; }

    public void ShowSuccess(string message, string? lineName = null) => Messages.Enqueue(("Success", message));
    public void ShowError(string message, string? lineName = null) => Messages.Enqueue(("Error", message));
    public void ShowWarning(string message, string? lineName = null) => Messages.Enqueue(("Warning", message));
    public bool ShowConfirm(string message, string title = "Confirm", string? lineName = null) { Messages.Enqueue(("Confirm", message)); return ConfirmAnswer; }
    /// <summary>
    /// Goes through ShowConfirm, so it is also logged as "Confirm" and answers with ConfirmAnswer.
    /// </summary>
    public Task<bool> ShowConfirmAsync(string message, string title = "Confirm", string confirmText = "OK", string cancelText = "Cancel", string? lineName = null)
        => Task.FromResult(ShowConfirm(message, title));
    /// <summary>
    /// Runs the action inline on the caller's thread, so UI-thread work completes before Post
    /// returns.
    /// </summary>
    public void Post(Action action) => action();
    public void NavigateTo(string viewKey) => CurrentView = viewKey;
    public Task<string?> ShowAsync(string title, string suggestedFileName) => Task.FromResult(SaveFilePath);
    /// <summary>
    /// Writes one tab-separated line per row, with no header row. sheetName is ignored.
    /// </summary>
    public void Write<T>(string path, string sheetName, IReadOnlyList<ExportColumn<T>> columns, IEnumerable<T> rows) =>
        File.WriteAllLines(path, rows.Select(r => string.Join('\t', columns.Select(c => c.Value(r)))));
    public Task<PlateBypassResult> ShowAsync(string expectedPlate, string recognizedPlate, bool requireSupervisor = false, string? lineName = null) => Task.FromResult(PlateBypass());
    public Task<TareApprovalResult> ShowAsync(TareToleranceCheck check, string plateNumber, string? lineName = null) => Task.FromResult(TareApproval());
    public Task<SupervisorApprovalResult?> ShowAsync(SupervisorApprovalRequest request, string? lineName = null) => Task.FromResult(SupervisorApproval());
    public Task<AllocationLimitChoice> ShowAsync(string serverMessage) => Task.FromResult(AllocationLimit);

    public sealed class Printer(FakeUi ui, PrinterConfig config) : IPrinter
    {
        public Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
        {
            ui.Printed.Enqueue((config.PrinterId, docType, data));
            return Task.CompletedTask;
        }
    }
}
