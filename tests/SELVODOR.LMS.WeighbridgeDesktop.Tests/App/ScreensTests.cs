/*
 * Boots the app's own App class on Avalonia's headless platform and builds its service provider
 * against a running test host. It signs in through LoginViewModel and picks warehouse WH01. It
 * then navigates to every screen key in turn and checks two things each time: ViewLocator maps the
 * shell's current view model to the expected view, and that view actually appears in the open
 * ShellWindow's visual tree. BuildAvaloniaApp is the entry point named by the assembly-level
 * AvaloniaTestApplication attribute.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.History;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.SpecialCase;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Tests.Support;

[assembly: AvaloniaTestApplication(typeof(SELVODOR.LMS.WeighbridgeDesktop.Tests.App.ScreensTests))]

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.App;

/// <summary>The app's own composition root, navigation and view locator, in a headless Avalonia.</summary>
[Collection(TestHostCollection.Name)]
public class ScreensTests
{
    /// <summary>
    /// Headless options let the window be created, shown and laid out without a display.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<AvaloniaUI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public async Task Every_navigation_key_opens_its_screen_and_its_view_loads()
    {
        await using var host = await TestHost.StartAsync();
        // Only the API base URL is supplied, pointing the app's own services at the test host.
        await using var app = AvaloniaUI.App.BuildServices(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiSettings:BaseUrl"] = host.BaseUrl }).Build());
        // The login view model is disposed as soon as sign-in completes.
        using (var login = app.GetRequiredService<LoginViewModel>())
        {
            (login.Username, login.Password) = ("operator", "password123");
            await login.LoginCommand.ExecuteAsync(null);
        }
        var picker = app.GetRequiredService<WarehousePickerViewModel>();
        await picker.LoadAsync();
        picker.SelectedWarehouse = picker.Warehouses.First(w => w.Code == "WH01");
        picker.ConfirmWarehouseCommand.Execute(null);

        var shell = app.GetRequiredService<ShellViewModel>();
        var window = new ShellWindow { DataContext = shell };
        window.Show();
        // Both WeighingService and ManualWeighing map to WeighingServiceView.
        var expected = new Dictionary<string, Type>
        {
            ["Weighment"] = typeof(BridgeTabsView), ["History"] = typeof(HistoryView), ["Activity"] = typeof(ActivityView),
            ["WeighIn"] = typeof(WeighInView), ["WeighOut"] = typeof(WeighOutView), ["WeighingService"] = typeof(WeighingServiceView),
            ["ManualWeighing"] = typeof(WeighingServiceView), ["Configuration"] = typeof(ConfigurationView),
        };
        foreach (var (key, viewType) in expected)
        {
            app.GetRequiredService<INavigationService>().NavigateTo(key);
            Assert.NotNull(shell.CurrentViewModel);
            Assert.IsType(viewType, new ViewLocator().Build(shell.CurrentViewModel));
            // RunJobs drains queued UI-thread work so the newly navigated view is attached before
            // the visual tree is searched.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Contains(window.GetVisualDescendants(), v => v.GetType() == viewType);
        }
        window.Close();
    }
}
