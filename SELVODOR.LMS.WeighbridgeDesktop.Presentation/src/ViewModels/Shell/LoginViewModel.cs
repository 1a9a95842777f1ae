/*
 * Runs the login screen. It validates the typed credentials, calls the identity API, and fills the
 * session store from the token response and a permission check. It then invokes a close callback.
 * Alongside this, it subscribes to a latency probe whose results, posted to the UI thread, drive
 * the online/offline status, and it lets the operator save a new server base URL to a per-user
 * JSON file and ask for a restart. The base URL is read once in the constructor, and both login
 * and the probe use that captured value, so a newly saved URL only counts after a relaunch.
 */
using System.Net.Http;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

/// <summary>
/// Login dialog VM. Calls the identity service; hydrates ISessionStore
/// on success and asks the window to close.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject, IDisposable
{
    private readonly IIdentityApiClient        _identityApi;
    private readonly ISessionStore             _session;
    private readonly ILogger<LoginViewModel>   _logger;
    private readonly ILatencyProbe             _latencyProbe;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe this exact delegate; a second lambda with the
    /// same body would not match and would stay attached.
    /// </summary>
    private readonly EventHandler<(bool, int)> _onLatency;
    /// <summary>
    /// Captured once; SaveServerSettings writes a new URL to disk but never updates this field.
    /// </summary>
    private readonly string                    _currentBaseUrl;

    /// <summary>
    /// Invoked only after the session is fully populated; if it is null, a successful login leaves
    /// the window open.
    /// </summary>
    public Action? CloseWithSuccess { get; set; }

    /// <summary>
    /// Relaunches the app so a new base URL takes effect.
    /// </summary>
    public Action? RequestRestart { get; set; }

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>
    /// Linked to LoginCommand's CanExecute, so the button is disabled while a login is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    private bool _isLoggingIn;

    // ── Server connection ───────────────────────────────────────────────────
    /// <summary>checking | online | offline.</summary>
    [ObservableProperty] private string _connectionState = "checking";
    [ObservableProperty] private string _connectionStatusText = "Checking…";
    /// <summary>Empty when no version is available.</summary>
    public string AppVersion { get; } = ReadAppVersion();

    /// <summary>
    /// Opened automatically by the constructor when no base URL is configured.
    /// </summary>
    [ObservableProperty] private bool _isServerSettingsOpen;
    [ObservableProperty] private string _serverUrlDraft = string.Empty;
    [ObservableProperty] private string _serverSettingsError = string.Empty;

    /// <summary>
    /// <paramref name="uiThread"/> marshals the probe events onto the UI thread.
    /// </summary>
    public LoginViewModel(
        IIdentityApiClient identityApi,
        ISessionStore      session,
        ILogger<LoginViewModel> logger,
        ILatencyProbe      latencyProbe,
        IOptions<ApiSettings> apiSettings,
        IOptions<AppSettings> appSettings,
        IUiThreadDispatcher uiThread)
    {
        _identityApi   = identityApi;
        _session       = session;
        _logger        = logger;
        _latencyProbe  = latencyProbe;
        // A null setting becomes empty, so the whitespace checks here and in LoginAsync treat
        // missing and blank the same way.
        _currentBaseUrl = apiSettings.Value.BaseUrl ?? string.Empty;

        // Subscribe before starting the probe so the first result lands.
        _onLatency = (_, r) => uiThread.Post(() =>
        {
            // Item1 is the reachability flag; the int in Item2 is not used by this view model.
            ConnectionState      = r.Item1 ? "online" : "offline";
            ConnectionStatusText = r.Item1 ? "System Online" : "System Offline";
        });
        _latencyProbe.LatencyMeasured += _onLatency;

        // With no URL the probe is never started, so no events arrive and "Server not set" stays
        // on screen.
        if (string.IsNullOrWhiteSpace(_currentBaseUrl))
        {
            ConnectionState      = "offline";
            ConnectionStatusText = "Server not set";
            IsServerSettingsOpen = true;
        }
        else
        {
            // The configured interval is clamped to 2–60 seconds: 0 becomes 2s, 300 becomes 60s,
            // and 10 stays 10s.
            var interval = TimeSpan.FromSeconds(
                Math.Clamp(appSettings.Value.HealthProbeIntervalSeconds, 2, 60));
            _latencyProbe.Start(_currentBaseUrl, interval);
        }
    }

    /// <summary>
    /// Version shown on the login screen, e.g. "v1.2.37". Prefers the
    /// informational version (build-metadata suffix stripped), else the
    /// assembly version.
    /// </summary>
    private static string ReadAppVersion()
    {
        // Falls back to this class's own assembly when there is no entry assembly.
        var asm = Assembly.GetEntryAssembly() ?? typeof(LoginViewModel).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var clean = string.IsNullOrEmpty(info)
            ? asm.GetName().Version?.ToString(3) ?? string.Empty
            : info.Split('+')[0];
        return clean.Length == 0 ? string.Empty : $"v{clean}";
    }

    // ── Server connection commands ───────────────────────────────────────────

    [RelayCommand]
    private void OpenServerSettings()
    {
        // Each opening resets the draft to the running URL, discarding earlier unsaved edits.
        ServerUrlDraft    = _currentBaseUrl;
        ServerSettingsError = string.Empty;
        IsServerSettingsOpen = true;
    }

    /// <summary>
    /// Only hides the panel; the draft and the file are left untouched.
    /// </summary>
    [RelayCommand]
    private void CancelServerSettings() => IsServerSettingsOpen = false;

    /// <summary>
    /// Persists a new API base URL to the AppData user-settings file, then
    /// restarts the app so the new URL takes effect.
    /// </summary>
    [RelayCommand]
    private void SaveServerSettings()
    {
        var url = (ServerUrlDraft ?? string.Empty).Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ServerSettingsError = "Enter a valid URL, e.g. http://10.0.0.5:8080";
            return;
        }

        // On failure the panel stays open with the error, and no restart is requested.
        try
        {
            SaveBaseUrlToUserSettings(url);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save server URL to user-settings.json");
            ServerSettingsError = "Couldn't save: " + ex.Message;
            return;
        }

        _logger.LogInformation("Server base URL changed to {Url} — restarting to apply.", url);
        IsServerSettingsOpen = false;

        // Restart is requested only after the file write has succeeded.
        if (RequestRestart is not null)
            RequestRestart();
        else
            ServerSettingsError = "Saved. Please restart the app to apply.";
    }

    /// <summary>
    /// Read-modify-write of AppData/SELVODOR.LMS.WeighbridgeDesktop/user-settings.json.
    /// </summary>
    private static void SaveBaseUrlToUserSettings(string baseUrl)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELVODOR.LMS.WeighbridgeDesktop",
            "user-settings.json");
        // Has no effect if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        System.Text.Json.Nodes.JsonObject root;
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path);
            // An empty file, or JSON whose root is not an object (such as an array), starts from a
            // fresh object; malformed JSON throws here and is reported by SaveServerSettings.
            root = (string.IsNullOrWhiteSpace(existing)
                ? null
                : System.Text.Json.Nodes.JsonNode.Parse(existing)) as System.Text.Json.Nodes.JsonObject
                   ?? new System.Text.Json.Nodes.JsonObject();
        }
        else
        {
            root = new System.Text.Json.Nodes.JsonObject();
        }

        // Other keys in the file are preserved; an ApiSettings value that is not an object is
        // replaced.
        var api = root["ApiSettings"] as System.Text.Json.Nodes.JsonObject;
        if (api is null)
        {
            api = new System.Text.Json.Nodes.JsonObject();
            root["ApiSettings"] = api;
        }
        api["BaseUrl"] = baseUrl;

        // The whole file is rewritten with the merged content.
        File.WriteAllText(path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync(CancellationToken ct = default)
    {
        ErrorMessage = string.Empty;

        // Checks the captured URL, so a URL that is saved but not yet applied still blocks login.
        if (string.IsNullOrWhiteSpace(_currentBaseUrl))
        {
            ErrorMessage = "Server address is not set. Open Server connection settings first.";
            return;
        }

        // The username is trimmed when sent; the password is sent exactly as typed.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Username and password are required.";
            return;
        }

        // Set only after validation, so early returns never toggle the busy state; finally always
        // clears it.
        IsLoggingIn = true;
        try
        {
            var response = await _identityApi.LoginAsync(new LoginRequest
            {
                Username = Username.Trim(),
                Password = Password
            }, ct);

            // Extract the business unit from the JWT payload segment (index 1)
            // directly, without a crypto dependency.
            var buCode = ExtractJwtClaim(response.AccessToken, "business_unit_codes") ?? string.Empty;

            // The session is filled before the permission call, so if that call throws, the
            // session is already set but the window stays open with an error.
            _session.SetSession(
                accessToken:        response.AccessToken,
                refreshToken:       response.RefreshToken,
                userId:             response.UserData.Id,
                operatorName:       response.UserData.FullName,
                businessUnitCode:   buCode,
                roleCode:           response.UserData.Roles.RoleCode);

            // Capture the WEIGHBRIDGE_APPROVE permission.
            _session.SetCanApprove(
                await _identityApi.HasPermissionAsync("WEIGHBRIDGE_APPROVE", null, ct) == true);

            // Logs the value read back from the session rather than the raw API result.
            _logger.LogInformation(
                "Operator '{Name}' signed in (BU: {BU}, Role: {Role}, WB Approve: {CanApprove}).",
                response.UserData.FullName, buCode, response.UserData.Roles.RoleCode,
                _session.CanApprove);

            // Reached only when the login and permission calls have both completed without
            // exceptions.
            CloseWithSuccess?.Invoke();
        }
        catch (LmsApiException ex)
        {
            // The server's message is shown to the operator verbatim.
            _logger.LogWarning("Login failed [{Code}]: {Message}", ex.Code, ex.ServerMessage);
            ErrorMessage = ex.ServerMessage;
        }
        catch (Exception ex)
        {
            // Any other failure, cancellation included, gets the same generic unreachable message.
            _logger.LogWarning(ex, "Login error — identity service unreachable.");
            ErrorMessage = "Unable to reach the identity service. Check your connection.";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Re-evaluated whenever IsLoggingIn changes, through the NotifyCanExecuteChangedFor attribute.
    /// </summary>
    private bool CanLogin() => !IsLoggingIn;

    /// <summary>
    /// Parses a JWT payload segment and returns the string value of the named claim,
    /// or <c>null</c> if absent or the payload cannot be decoded.
    /// Decoding is done manually (no crypto) — validation is the server's responsibility.
    /// </summary>
    private static string? ExtractJwtClaim(string jwt, string claimName)
    {
        try
        {
            // A JWT has the form header.payload.signature; only the payload at index 1 is read.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;

            // JWT payloads use base64url — standard Base64 needs '+'/'/' and '=' padding.
            var segment = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores padding from the length: a 10-character segment has 10 % 4 = 2 and gets
            // "=="; remainder 1 cannot be valid base64, so it is left as is and decoding throws.
            var padded = (segment.Length % 4) switch
            {
                2 => segment + "==",
                3 => segment + "=",
                _ => segment
            };

            var bytes = Convert.FromBase64String(padded);
            var json  = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // GetString throws when the claim is not a JSON string or null, and the catch below
            // turns that into null.
            return doc.RootElement.TryGetProperty(claimName, out var value)
                ? value.GetString()
                : null;
        }
        catch
        {
            // Every decoding or parsing failure yields null, which the caller replaces with an
            // empty business unit code.
            return null;
        }
    }

    public void Dispose()
    {
        // Detaches the handler so later probe results no longer post updates to this view model.
        _latencyProbe.LatencyMeasured -= _onLatency;
    }
}
