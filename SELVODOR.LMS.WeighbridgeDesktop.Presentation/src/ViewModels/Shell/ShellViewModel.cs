/*
 * Holds the shell window's state: the current screen object, the latency pill, and the operator
 * and warehouse names read from the session. The latency pill is fed by the probe's
 * LatencyMeasured event. The commands forward navigation keys and manual pings to those services.
 * The sign-in expiry banner is a separate view model that is passed in and exposed unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

/// <summary>
/// The shell window's top bar and content: the screen the navigation service put in
/// <see cref="CurrentViewModel"/>, the API latency pill, the operator and warehouse, and the
/// sign-in expiry banner.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly INavigationService _navigation;
    private readonly ILatencyProbe _latency;
    private readonly ISessionStore _session;

    /// <summary>
    /// Nothing in this class assigns it; it is written from outside, and bindings follow its change
    /// notification.
    /// </summary>
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private string _latencyDisplay = "— ms";
    [ObservableProperty] private bool _latencyHealthy;

    public SessionExpiryViewModel SessionExpiry { get; }
    /// <summary>
    /// Read once from app settings at construction, so a later settings change is not seen here.
    /// </summary>
    public int? UiScalePercent { get; }

    /// <summary>
    /// These are read straight from the session on each get and raise no change notification, so a
    /// binding shows the value at the moment it reads it.
    /// </summary>
    public string OperatorName => _session.OperatorName;
    public string WarehouseCode => _session.WarehouseCode;

    public ShellViewModel(
        INavigationService navigation,
        ILatencyProbe latency,
        ISessionStore session,
        SessionExpiryViewModel sessionExpiry,
        IUiThreadDispatcher uiThread,
        IOptions<AppSettings> appSettings)
    {
        _navigation = navigation;
        _latency = latency;
        _session = session;
        SessionExpiry = sessionExpiry;
        UiScalePercent = appSettings.Value.UiScalePercent;
        // The probe may raise the event off the UI thread, so both properties are set inside a
        // UI-thread post. For example, (true, 42) shows "42 ms" and marks the pill healthy, while
        // any failure shows "Offline".
        _latency.LatencyMeasured += (_, r) => uiThread.Post(() =>
        {
            LatencyHealthy = r.Ok;
            LatencyDisplay = r.Ok ? $"{r.LatencyMs} ms" : "Offline";
        });
    }

    [RelayCommand]
    private void NavigateTo(string viewKey) => _navigation.NavigateTo(viewKey);

    /// <summary>
    /// Runs a single probe. Its result comes back through the same LatencyMeasured event as the
    /// loop's results, not through the returned task.
    /// </summary>
    [RelayCommand]
    private Task PingAsync() => _latency.ProbeOnceAsync();
}
