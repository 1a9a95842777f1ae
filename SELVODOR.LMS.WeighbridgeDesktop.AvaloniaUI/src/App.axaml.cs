using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Observability;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Plate;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI;

/// <summary>
/// The composition root and the window sequence: login, warehouse picker, then the shell; back
/// to the login when the sign-in expires.
/// </summary>
public partial class App : Application
{
    public static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELVODOR.LMS.WeighbridgeDesktop");

    private IServiceProvider _services = null!;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private ShellWindow? _shell;
    private bool _bridgesStarted;
    private bool _returningToLogin;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>appsettings.json beside the app, then the per-user user-settings.json over it.</summary>
    public static IConfiguration BuildConfiguration() => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddJsonFile(Path.Combine(SettingsFolder, "user-settings.json"), optional: true)
        .Build();

    /// <summary>AddWeighbridgeCore plus the services the UI supplies.</summary>
    public static ServiceProvider BuildServices(IConfiguration configuration)
    {
        var appSettings = configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(Enum.TryParse<LogEventLevel>(appSettings.LogMinimumLevel, true, out var level) ? level : LogEventLevel.Information)
            .Enrich.With(new OperatorContextEnricher())
            .WriteTo.File(Path.Combine(SettingsFolder, "logs", "app-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging(b => b.AddSerilog(dispose: true));
        services.AddWeighbridgeCore(configuration);

        services.AddSingleton<INotificationService, AvaloniaNotificationService>();
        services.AddSingleton<IUiThreadDispatcher, AvaloniaUiThreadDispatcher>();
        services.AddSingleton<INavigationService, AvaloniaNavigationService>();
        services.AddSingleton<IAllocationLimitDialogService, AvaloniaAllocationLimitDialogService>();
        services.AddSingleton<IPlateAttemptStore, JsonPlateAttemptStore>();
        services.AddSingleton<SupervisorSignOff>();
        services.AddSingleton<ITareApprovalDialogService, AvaloniaTareApprovalDialogService>();
        services.AddSingleton<ISupervisorApprovalDialogService, AvaloniaSupervisorApprovalDialogService>();
        services.AddSingleton<IPlateBypassDialogService, AvaloniaPlateBypassDialogService>();
        services.AddSingleton<ISaveFileDialogService, AvaloniaSaveFileDialogService>();
        services.AddSingleton<IWorkbookExporter, ClosedXmlWorkbookExporter>();
        services.AddSingleton<Func<PrinterConfig, IPrinter>>(sp => config => CreatePrinter(sp, config));
        return services.BuildServiceProvider();
    }

    /// <summary>A printer for one configured output, by its kind.</summary>
    public static IPrinter CreatePrinter(IServiceProvider sp, PrinterConfig config)
    {
        var logs = sp.GetRequiredService<ILoggerFactory>();
        return config switch
        {
            { Type: PrinterType.SaveToFile } => new SaveToFilePrinter(config, logs.CreateLogger<SaveToFilePrinter>()),
            { Type: PrinterType.EscPosThermal or PrinterType.DotMatrix, Connection: PrinterConnection.Network }
                => new NetworkEscPosPrinter(config, logs.CreateLogger<NetworkEscPosPrinter>()),
            _ => new AvaloniaSlipPrinter(config, sp.GetRequiredService<IUiThreadDispatcher>(),
                sp.GetRequiredService<IBusinessUnitBrandingProvider>(), logs.CreateLogger<AvaloniaSlipPrinter>()),
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _services = BuildServices(BuildConfiguration());
            _services.GetRequiredService<ISessionStore>().SessionExpired +=
                (_, _) => Dispatcher.UIThread.Post(ReturnToLogin);
            desktop.Exit += (_, _) =>
            {
                (_services.GetRequiredService<IActivityLog>() as ApiActivityLog)?.FlushAsync().Wait(TimeSpan.FromSeconds(3));
                Log.CloseAndFlush();
            };
            ShowLogin();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void ShowLogin()
    {
        var login = _services.GetRequiredService<LoginViewModel>();
        var picker = _services.GetRequiredService<WarehousePickerViewModel>();
        var window = new LoginWindow { DataContext = login, PickerVm = picker };
        login.RequestRestart = Restart;
        login.CloseWithSuccess = window.TransitionToPicker;
        picker.WarehouseConfirmed = () => window.CloseWith(true);
        picker.BackRequested = window.SwitchBackToLogin;
        window.Closed += async (_, _) =>
        {
            if (window.DialogResultOrFalse) await OpenShellAsync();
            else _desktop!.Shutdown();
        };
        _desktop!.MainWindow = window;
        window.Show();
    }

    private async Task OpenShellAsync()
    {
        if (!_bridgesStarted)
        {
            // The lines configured on the server for this warehouse replace the local ones before
            // the bridges are built from that same list.
            var configuration = _services.GetRequiredService<ConfigurationViewModel>();
            configuration.RequestRestart = Restart;
            var loaded = await configuration.TryAutoLoadOnStartupAsync();
            if (loaded.Count > 0)
            {
                var bridges = _services.GetRequiredService<List<BridgeConfig>>();
                bridges.Clear();
                bridges.AddRange(loaded);
            }
            await _services.GetRequiredService<BridgeManager>().StartAllAsync();
            _bridgesStarted = true;
        }
        _ = (_services.GetRequiredService<IActivityLog>() as ApiActivityLog)?.FlushAsync();

        _shell = new ShellWindow
        {
            DataContext = _services.GetRequiredService<ShellViewModel>(),
            WindowState = WindowState.Maximized,
        };
        _shell.Closed += (_, _) =>
        {
            if (!_returningToLogin) _desktop!.Shutdown();
        };
        _desktop!.MainWindow = _shell;
        _shell.Show();
        _services.GetRequiredService<INavigationService>().NavigateTo("Weighment");
    }

    /// <summary>The sign-in has ended: the shell closes and the login window opens again.</summary>
    private void ReturnToLogin()
    {
        if (_shell is null) return;
        _returningToLogin = true;
        _shell.Close();
        _shell = null;
        _returningToLogin = false;
        ShowLogin();
    }

    /// <summary>Starts this program again with the same arguments, then ends this instance.</summary>
    private void Restart()
    {
        var exe = Environment.ProcessPath!;
        var args = Environment.GetCommandLineArgs();
        var start = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in Path.GetFileNameWithoutExtension(exe) == "dotnet" ? args : args.Skip(1))
            start.ArgumentList.Add(arg);
        Process.Start(start);
        _desktop?.Shutdown();
    }
}
