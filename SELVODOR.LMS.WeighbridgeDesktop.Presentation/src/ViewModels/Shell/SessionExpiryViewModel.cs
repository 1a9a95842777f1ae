using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

/// <summary>
/// The banner under the shell's top bar that counts down to <see cref="ISessionStore.Deadline"/>:
/// amber in the last five minutes, red in the last one. Extend stays signed in through the refresh
/// token; at the deadline the session is expired, which returns the app to the login window.
/// </summary>
public sealed partial class SessionExpiryViewModel : ObservableObject, IDisposable
{
    public static readonly TimeSpan WarningWindow = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CriticalWindow = TimeSpan.FromMinutes(1);

    private readonly ISessionStore _session;
    private readonly IIdentityApiClient _identityApi;
    private readonly IUiThreadDispatcher _uiThread;
    private readonly TimeProvider _clock;
    private readonly ITimer _timer;
    private bool _dismissed;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isCritical;
    [ObservableProperty] private string _countdown = string.Empty;
    [ObservableProperty] private string _message = string.Empty;

    public SessionExpiryViewModel(ISessionStore session, IIdentityApiClient identityApi, IUiThreadDispatcher uiThread, TimeProvider? clock = null)
    {
        _session = session;
        _identityApi = identityApi;
        _uiThread = uiThread;
        _clock = clock ?? TimeProvider.System;
        _timer = _clock.CreateTimer(_ => _uiThread.Post(Tick), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    /// <summary>Re-reads the deadline: shows, colours or hides the banner, and expires the session at the deadline.</summary>
    public void Tick()
    {
        if (!_session.IsAuthenticated || _session.Deadline is not { } deadline)
        {
            IsVisible = false;
            return;
        }

        var left = deadline - _clock.GetUtcNow();
        if (left <= TimeSpan.Zero)
        {
            IsVisible = false;
            _session.ExpireSession();
            return;
        }

        if (left > WarningWindow)
        {
            _dismissed = false;
            IsVisible = false;
            return;
        }

        IsCritical = left <= CriticalWindow;
        Countdown = $"{(int)left.TotalMinutes:00}:{left.Seconds:00}";
        Message = IsCritical
            ? "Your sign-in is about to expire. Stay signed in now or you will be returned to the login."
            : "Your sign-in expires soon. Stay signed in to keep working.";
        // A dismissed banner comes back for the last minute.
        IsVisible = !_dismissed || IsCritical;
    }

    [RelayCommand]
    private async Task ExtendAsync()
    {
        try
        {
            var renewed = await _identityApi.RefreshTokenAsync(_session.RefreshToken);
            _session.UpdateTokens(renewed.AccessToken, renewed.RefreshToken);
            _dismissed = false;
            Tick();
        }
        catch (Exception ex)
        {
            Message = "Couldn't stay signed in: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Dismiss()
    {
        _dismissed = true;
        IsVisible = false;
    }

    public void Dispose() => _timer.Dispose();
}
