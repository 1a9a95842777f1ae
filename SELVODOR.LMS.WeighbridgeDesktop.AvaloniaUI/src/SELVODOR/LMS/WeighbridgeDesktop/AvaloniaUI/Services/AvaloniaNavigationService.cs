/*
 * Switches the shell to a view chosen by a string key and resolves the target ViewModel from the
 * DI container when navigation happens. The constructor builds a case-insensitive table from key
 * to factory. NavigateTo looks up the key, records it in CurrentView, resolves ShellViewModel and
 * assigns the new view as its CurrentViewModel. If that view implements INavigationAware, its
 * OnNavigatedToAsync is started without awaiting, and only a failure is logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.History;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.SpecialCase;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

/// <summary>
/// Switches the shell's <see cref="ShellViewModel.CurrentViewModel"/> by
/// resolving the target ViewModel from DI.
///
/// <para>
/// Deliberately does NOT touch <c>BridgeTabsViewModel.Tabs</c>: each view key
/// maps to one fixed shell-level destination.
/// </para>
/// </summary>
public sealed class AvaloniaNavigationService : INavigationService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<AvaloniaNavigationService> _logger;
    private readonly Dictionary<string, Func<object>> _factories;

    /// <summary>
    /// Starts empty and changes only when a known key is navigated to. An unknown key leaves the
    /// previous value in place.
    /// </summary>
    public string CurrentView { get; private set; } = string.Empty;

    public AvaloniaNavigationService(IServiceProvider sp, ILogger<AvaloniaNavigationService> logger)
    {
        _sp = sp;
        _logger = logger;
        // OrdinalIgnoreCase makes "history" and "History" reach the same entry. "WeighingService"
        // and "ManualWeighing" both resolve WeighingServiceViewModel, so the two keys show the
        // same view type and differ only in CurrentView. A null key makes TryGetValue throw
        // ArgumentNullException.
        _factories = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Weighment"]      = () => sp.GetRequiredService<BridgeTabsViewModel>(),
            ["WeighingService"] = () => sp.GetRequiredService<WeighingServiceViewModel>(),
            ["ManualWeighing"] = () => sp.GetRequiredService<WeighingServiceViewModel>(),
            ["WeighIn"]        = () => sp.GetRequiredService<WeighInViewModel>(),
            ["WeighOut"]       = () => sp.GetRequiredService<WeighOutViewModel>(),
            ["History"]        = () => sp.GetRequiredService<HistoryViewModel>(),
            ["Activity"]       = () => sp.GetRequiredService<ActivityViewModel>(),
            ["Configuration"]  = () => sp.GetRequiredService<ConfigurationViewModel>(),
        };
    }

    public void NavigateTo(string viewKey)
    {
        // An unknown key is logged as a warning and changes nothing: neither CurrentView nor the
        // shell's current view.
        if (!_factories.TryGetValue(viewKey, out var factory))
        {
            _logger.LogWarning("NavigateTo: unknown or unported view key '{ViewKey}'.", viewKey);
            return;
        }

        _logger.LogDebug("Navigating to '{ViewKey}'.", viewKey);
        CurrentView = viewKey;

        var shell = _sp.GetRequiredService<ShellViewModel>();
        // The factory runs on every navigation. Whether the call yields a fresh ViewModel or a
        // shared one depends on how that type is registered.
        var view = factory();
        // The view is assigned before OnNavigatedToAsync starts, so it is already on screen while
        // its load runs.
        shell.CurrentViewModel = view;

        if (view is INavigationAware aware)
        {
            // Fire-and-forget: log a faulted navigation instead of
            // swallowing it.
            aware.OnNavigatedToAsync().ContinueWith(
                t => _logger.LogError(t.Exception, "OnNavigatedToAsync failed for '{ViewKey}'.", viewKey),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
