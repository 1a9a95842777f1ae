/*
 * Registers the weighbridge desktop's core services, options, API clients and view models in a
 * dependency-injection container, and returns the same collection so calls can be chained. Bridge
 * definitions are read once, synchronously, from a per-user JSON file while registration runs, so
 * every later consumer shares that one list. Both Refit clients share one serializer setup and a
 * decompressing primary handler. The bridge tab view is built by gathering its services into a
 * holder object and creating one weighment view model per bridge that the bridge manager exposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.SpecialCase;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Diagnostics;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Realtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Refit;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.DependencyInjection
{
    public static partial class CoreServiceRegistration
    {
        public static IServiceCollection AddWeighbridgeCore(this IServiceCollection services, IConfiguration configuration)
        {
            // These bind lazily: values are read when IOptions<T>.Value is first requested, not
            // here.
            services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
            services.Configure<ApiSettings>(configuration.GetSection("ApiSettings"));

            // The path is per user, under the roaming application data folder, so each Windows
            // account keeps its own bridge list.
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SELVODOR.LMS.WeighbridgeDesktop",
                "user-settings.json");

            // A missing file leaves an empty bridge list and settingsCorrupt false, so a fresh
            // install is not reported as corrupt.
            List<BridgeConfig> bridges = new List<BridgeConfig>();
            bool settingsCorrupt = false;
            if (File.Exists(settingsPath))
            {
                // Any read or parse exception is swallowed and only flagged. Because the
                // assignment below never completes, bridges stays the empty list.
                try
                {
                    string json = File.ReadAllText(settingsPath);
                    // Property names match regardless of case, and enum values may be written as
                    // their names rather than as numbers.
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        Converters = { new JsonStringEnumConverter() }
                    };
                    // A JSON literal null, or a document without a Bridges value, also gives an
                    // empty list instead of null.
                    bridges = JsonSerializer.Deserialize<StartupBridgeConfigs>(json, jsonOptions)?.Bridges ?? new List<BridgeConfig>();
                }
                catch
                {
                    settingsCorrupt = true;
                }
            }

            // The same list instance is registered under both types, so any change made through
            // List<BridgeConfig> is visible to every IReadOnlyList consumer.
            services.AddSingleton<IReadOnlyList<BridgeConfig>>(bridges);
            services.AddSingleton<List<BridgeConfig>>(bridges);
            // Startup code can read this to learn whether the settings file failed to load, since
            // that failure never throws.
            services.AddSingleton<StartupConfigDiagnostics>(new StartupConfigDiagnostics { LocalSettingsCorrupt = settingsCorrupt });

            services.AddSingleton<IScaleProtocolParser, NaiveLineScaleProtocolParser>();
            // The API client is resolved inside the delegate, so only when a sensor status is
            // actually requested. The raw BaseUrl string is passed even when it is not a valid
            // URI. A null status response yields null rather than false.
            services.AddSingleton<BridgeHardwareFactory>(sp => new BridgeHardwareFactory(
                sp.GetRequiredService<IScaleProtocolParser>(),
                sp.GetRequiredService<ILoggerFactory>(),
                configuration["ApiSettings:BaseUrl"],
                async (sensorId, warehouseCode, ct) =>
                    (await sp.GetRequiredService<IWeighbridgeApiClient>().GetSensorStatusAsync(sensorId, warehouseCode, ct))?.IsStableOrNeverRun));
            // For each config, the filter passes its GateArea to AppSettings.Serves, reading the
            // options value on every call.
            services.AddSingleton<BridgeManager>(sp => new BridgeManager(
                sp.GetRequiredService<IReadOnlyList<BridgeConfig>>(),
                sp.GetRequiredService<BridgeHardwareFactory>(),
                c => sp.GetRequiredService<IOptions<AppSettings>>().Value.Serves(c.GateArea)));
            // Forwarding keeps one BridgeManager behind both registrations, so print config
            // updates reach the bridges in use.
            services.AddSingleton<IBridgePrintConfigUpdater>(sp => sp.GetRequiredService<BridgeManager>());
            services.AddSingleton<IBridgeService>(sp => new BridgeService(sp.GetRequiredService<BridgeManager>()));

            services.AddSingleton<SessionStore>();
            // Without this forwarding, ISessionStore would resolve to a second store with separate
            // state.
            services.AddSingleton<ISessionStore>(sp => sp.GetRequiredService<SessionStore>());

            // A null naming policy sends property names exactly as declared in C#.
            // Case-insensitive reading lets responses use any casing.
            var refitSettings = new RefitSettings
            {
                ContentSerializer = new SystemTextJsonContentSerializer(new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null,
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                })
            };

            // Handlers are transient because the HTTP client factory builds a fresh handler chain
            // for each pipeline.
            services.AddTransient<CorrelationIdHandler>();
            services.AddTransient<BearerTokenHandler>();
            services.AddTransient<SessionExpiryHandler>();

            // Handlers run in the order they are added, so the correlation handler wraps the
            // bearer handler. This identity pipeline has no session expiry handler.
            services.AddRefitClient<IIdentityRefitClient>(refitSettings)
                .ConfigureHttpClient(c => c.BaseAddress = ApiBaseAddress(configuration))
                .ConfigurePrimaryHttpMessageHandler(CreateDecompressingHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
                .AddHttpMessageHandler<CorrelationIdHandler>()
                .AddHttpMessageHandler<BearerTokenHandler>();
            services.AddSingleton<IIdentityApiClient, RefitIdentityApiClient>();

            services.AddSingleton<ISensorStatusStream, SignalRSensorStatusStream>();

            // SessionExpiryHandler is outermost here, so it sees each response after the
            // correlation and bearer handlers have run.
            services.AddRefitClient<IWeighbridgeRefitClient>(refitSettings)
                .ConfigureHttpClient(c => c.BaseAddress = ApiBaseAddress(configuration))
                .ConfigurePrimaryHttpMessageHandler(CreateDecompressingHandler)
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
                .AddHttpMessageHandler<SessionExpiryHandler>()
                .AddHttpMessageHandler<CorrelationIdHandler>()
                .AddHttpMessageHandler<BearerTokenHandler>();
            services.AddSingleton<IWeighbridgeApiClient, RefitWeighbridgeApiClient>();
            services.AddSingleton<IBusinessUnitBrandingProvider, BusinessUnitBrandingProvider>();

            services.AddTransient<LoginViewModel>();
            services.AddTransient<WarehousePickerViewModel>();

            // This is a named client with default settings, available for the latency probe.
            services.AddHttpClient("latency");
            services.AddSingleton<LatencyProbeService>();
            services.AddSingleton<ILatencyProbe>(sp => sp.GetRequiredService<LatencyProbeService>());

            // The factory runs on first resolve. GetService calls return null when a service is
            // not registered, while GetRequiredService throws.
            services.AddSingleton<BridgeTabsViewModel>(sp =>
            {
                var deps = new BridgeTabsDependencies();
                BridgeManager bridgeManager = sp.GetRequiredService<BridgeManager>();
                deps.api = sp.GetRequiredService<IWeighbridgeApiClient>();
                deps.notification = sp.GetRequiredService<INotificationService>();
                deps.uiThread = sp.GetRequiredService<IUiThreadDispatcher>();
                deps.logFactory = sp.GetRequiredService<ILoggerFactory>();
                deps.companyName = sp.GetRequiredService<IOptions<AppSettings>>().Value.CompanyName;
                deps.printerFactory = sp.GetRequiredService<Func<PrinterConfig, IPrinter>>();
                deps.plateBypass = sp.GetRequiredService<IPlateBypassDialogService>();
                deps.plateAttempts = sp.GetRequiredService<IPlateAttemptStore>();
                deps.tareApproval = sp.GetRequiredService<ITareApprovalDialogService>();
                deps.activity = sp.GetRequiredService<IActivityLog>();
                deps.session = sp.GetRequiredService<ISessionStore>();
                deps.supervisor = sp.GetService<ISupervisorApprovalDialogService>();
                deps.appSettings = sp.GetRequiredService<IOptions<AppSettings>>().Value;
                // Gate areas come from all enabled configs, not only those the manager serves.
                // Duplicates are collapsed into a set.
                deps.siteGateAreas = sp.GetRequiredService<IReadOnlyList<BridgeConfig>>()
                    .Where(c => c.IsEnable)
                    .Select(c => c.GateArea)
                    .Distinct()
                    .ToHashSet();
                deps.sensorStream = sp.GetService<ISensorStatusStream>();
                deps.allocationLimit = sp.GetService<IAllocationLimitDialogService>();

                // One view model is created per bridge, in the order BridgeManager.Bridges gives
                // them.
                List<WeighmentViewModel> weighments = bridgeManager.Bridges
                    .Select(deps.CreateWeighmentViewModel)
                    .ToList();
                BridgeLayout layout = sp.GetRequiredService<IOptions<AppSettings>>().Value.BridgeLayout;
                return new BridgeTabsViewModel(weighments, layout);
            });

            services.AddSingleton<IPrinterRouter>(sp =>
            {
                IReadOnlyList<BridgeConfig> configs = sp.GetRequiredService<IReadOnlyList<BridgeConfig>>();
                ILoggerFactory logFactory = sp.GetRequiredService<ILoggerFactory>();
                string companyName = sp.GetRequiredService<IOptions<AppSettings>>().Value.CompanyName;
                Func<PrinterConfig, IPrinter> printerFactory = sp.GetRequiredService<Func<PrinterConfig, IPrinter>>();
                // An empty config list gets a router that needs no printers. Disabled configs
                // still count here, so they also get routers below.
                if (!configs.Any())
                {
                    return new NullPrinterRouter();
                }
                // Each router is keyed by its line id. The cast gives the tuple the element types
                // the composite expects.
                return new CompositePrinterRouter(configs
                    .Select(config => (config.LineId, (IPrinterRouter)new PrinterRouter(config, printerFactory, logFactory.CreateLogger<PrinterRouter>(), companyName)))
                    .ToList());
            });

            // The company name is read once at construction, so later options changes are not
            // seen.
            services.AddSingleton<IPrinterTester>(sp => new PrinterTester(
                sp.GetRequiredService<Func<PrinterConfig, IPrinter>>(),
                sp.GetRequiredService<ILoggerFactory>().CreateLogger<PrinterTester>(),
                sp.GetRequiredService<IOptions<AppSettings>>().Value.CompanyName));
            // The logger category is TcpBarrierGate, not GateTester.
            services.AddSingleton<IGateTester>(sp => new GateTester(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger<TcpBarrierGate>()));
            // Passing a typed default gives the probe a null firewall-check delegate. The status
            // lambda works the same way as the one given to the hardware factory.
            services.AddSingleton<ILineDeviceProbe>(sp => new LineDeviceProbe(
                sp.GetRequiredService<IBridgeService>(),
                sp.GetRequiredService<ILoggerFactory>(),
                default(Func<int, FirewallCheck>),
                async (sensorId, warehouseCode, ct) =>
                    (await sp.GetRequiredService<IWeighbridgeApiClient>().GetSensorStatusAsync(sensorId, warehouseCode, ct))?.IsStableOrNeverRun));
            services.AddSingleton<IInstalledPrinters, InstalledPrinters>();
            services.AddSingleton<IInstalledFonts, InstalledFonts>();

            // These are singletons, so each is created once and keeps its state between views.
            services.AddSingleton<HistoryViewModel>();
            services.AddSingleton<SessionExpiryViewModel>();

            services.AddSingleton<JsonlActivityLog>();
            // The API-backed log wraps the JSONL log and gets null as its last argument.
            services.AddSingleton<IActivityLog>(sp => new ApiActivityLog(
                sp.GetRequiredService<JsonlActivityLog>(),
                sp.GetRequiredService<IWeighbridgeApiClient>(),
                sp.GetRequiredService<ISessionStore>(),
                sp.GetRequiredService<ILoggerFactory>().CreateLogger<ApiActivityLog>(),
                null));

            services.AddSingleton<ActivityViewModel>();
            services.AddSingleton<ConfigurationViewModel>();
            services.AddSingleton<ShellViewModel>();
            services.AddSingleton<WeighingServiceViewModel>();
            // These two are transient, so each resolve gives a fresh view model.
            services.AddTransient<WeighInViewModel>();
            services.AddTransient<WeighOutViewModel>();

            return services;
        }

        /// <summary>
        /// A new handler is made each time a pipeline is built. The 10-minute pooled connection
        /// lifetime makes long-lived clients reopen connections periodically.
        /// </summary>
        private static HttpMessageHandler CreateDecompressingHandler()
        {
            return new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10)
            };
        }

        private static Uri? ApiBaseAddress(IConfiguration configuration)
        {
            // A missing, empty or relative BaseUrl (for example "/api") fails TryCreate, so the
            // client's BaseAddress is left null.
            if (!Uri.TryCreate(configuration["ApiSettings:BaseUrl"], UriKind.Absolute, out Uri? address))
            {
                return null;
            }
            return address;
        }

        private sealed partial class BridgeTabsDependencies
        {
            /// <summary>
            /// Public fields are filled one by one in the BridgeTabsViewModel factory before any
            /// weighment view model is created.
            /// </summary>
            public Func<PrinterConfig, IPrinter> printerFactory;
            public ILoggerFactory logFactory;
            public string companyName;
            public IWeighbridgeApiClient api;
            public INotificationService notification;
            public IUiThreadDispatcher uiThread;
            public IPlateBypassDialogService plateBypass;
            public IPlateAttemptStore plateAttempts;
            public ITareApprovalDialogService tareApproval;
            public IActivityLog activity;
            public ISessionStore session;
            /// <summary>
            /// This may be null, since it is resolved with GetService.
            /// </summary>
            public ISupervisorApprovalDialogService supervisor;
            public AppSettings appSettings;
            public HashSet<GateArea> siteGateAreas;
            /// <summary>
            /// This may be null when no sensor status stream is registered.
            /// </summary>
            public ISensorStatusStream sensorStream;
        }
    }
}
