/*
 * Answers the Configuration screen's per-line device checks with a Healthy, Waiting or Problem
 * result. Each check first looks at a running lane from the bridge service and otherwise tests the
 * configured endpoint directly. The direct tests are a TCP connect to the scanner, the firewall
 * rule for a listening port, an alignment REST call through RestLineSensorReader, or a GET to the
 * WBMS start or stop URL. The firewall check and the LMS stability call are delegates that the
 * constructor can replace. Timeouts and network errors come back as results, while cancelling the
 * caller's token lets the exception through.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// The Configuration screen's device checks for one line: is the QR scanner reachable (and not
/// firewalled), does the alignment sensor answer, and do the WBMS stability calls go through.
/// </summary>
public sealed class LineDeviceProbe : ILineDeviceProbe
{
    private readonly IBridgeService _bridges;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Func<int, FirewallCheck> _firewall;
    /// <summary>
    /// When this is null, the alignment reader gets no LMS stability callback.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool?>>? _askLmsStable;

    public LineDeviceProbe(
        IBridgeService bridges,
        ILoggerFactory loggerFactory,
        Func<int, FirewallCheck>? firewall,
        Func<string, string, CancellationToken, Task<bool?>>? askLmsStable)
    {
        _bridges = bridges;
        _loggerFactory = loggerFactory;
        // The default checks the Windows firewall for inbound TCP on the port, for this process's
        // executable.
        _firewall = firewall ?? (port => WindowsFirewall.CheckInboundTcp(port, Environment.ProcessPath));
        _askLmsStable = askLmsStable;
    }

    /// <summary>HTTP Basic credentials for the alignment REST API, when a username or password is set.</summary>
    public static void ApplyBasic(HttpClient http, AlignmentRestApiConfig config)
    {
        // No header is set when both the username and password are empty. Otherwise they are sent
        // as UTF-8 "user:password" in Base64, so a username alone becomes "user:". The header goes
        // on the client's defaults, so it applies to every later request made through that client.
        if (string.IsNullOrEmpty(config.Username) && string.IsNullOrEmpty(config.Password)) return;
        var pair = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.Username}:{config.Password}"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", pair);
    }

    public async Task<DeviceCheckResult> CheckScannerAsync(BridgeConfig config, CancellationToken ct = default)
    {
        // A lane counts as running only if the bridge service lists its id. A connected scanner on
        // it answers at once, with no network call.
        var running = _bridges.Bridges.Any(b => b.BridgeId == config.BridgeId) ? _bridges.GetScanner(config.BridgeId) : null;
        if (running is { IsConnected: true })
            return DeviceCheckResult.Healthy($"Scanner connected ({running.Endpoint ?? "running lane"}).");

        // In client mode the app dials the scanner, so reachability is a plain TCP connect limited
        // to three seconds. A running lane whose scanner is not connected still gets this test.
        if (config.ScannerMode == ScannerConnectionMode.Client)
        {
            if (string.IsNullOrWhiteSpace(config.ScannerHost))
                return DeviceCheckResult.Problem("Scanner host is empty.");
            try
            {
                using var tcp = new TcpClient();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(3000);
                await tcp.ConnectAsync(config.ScannerHost.Trim(), config.ScannerPort, timeout.Token);
                return DeviceCheckResult.Healthy($"Scanner reachable at {config.ScannerHost.Trim()}:{config.ScannerPort}.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the three-second timer ends here; cancellation through the caller's token
                // propagates.
                return DeviceCheckResult.Problem($"No answer from {config.ScannerHost.Trim()}:{config.ScannerPort} within 3 s.");
            }
            catch (SocketException ex)
            {
                // A refused connection or an unresolvable host lands here, with the socket error
                // text.
                return DeviceCheckResult.Problem($"Scanner at {config.ScannerHost.Trim()}:{config.ScannerPort} refused: {ex.Message}");
            }
        }

        // Reached for every mode other than client, where the app listens and the scanner dials
        // in. A blocking firewall verdict is reported first. Otherwise the result is Waiting
        // rather than Healthy, because no connected scanner was found.
        var firewall = _firewall(config.ScannerPort);
        if (firewall.Verdict == FirewallVerdict.Blocked)
            return DeviceCheckResult.Problem(firewall.Message);
        return running is { IsListening: true }
            ? DeviceCheckResult.Waiting($"Listening on port {config.ScannerPort}; no scanner has connected yet. {firewall.Message}")
            : DeviceCheckResult.Waiting($"This line is not running, so nothing listens on port {config.ScannerPort} yet. {firewall.Message}");
    }

    public async Task<DeviceCheckResult> CheckAlignmentSensorAsync(BridgeConfig config, CancellationToken ct = default)
    {
        // A missing sensor section is treated as default settings.
        var sensor = config.AlignmentSensor ?? new AlignmentSensorConfig();
        // The resolved id is the configured device id, or else warehouse, gate area and line
        // joined together. It identifies this line to the REST reader.
        var sensorId = WbmsSensorUrl.ResolveSensorId(sensor.DeviceId, config.GateArea.ToString(), config.WarehouseCode, config.LineNo);
        switch (sensor.Mode)
        {
            case AlignmentSensorMode.None:
                return DeviceCheckResult.Waiting("No alignment sensor is set for this line.");
            case AlignmentSensorMode.RestApi:
            // The serial-or-REST mode takes the REST path only when the REST base URL has a root.
            // Otherwise it falls to the default branch and is judged from the running lane's scale
            // stream.
            case AlignmentSensorMode.SerialTokenOrRestApi when AlignmentRestUrl.Root(sensor.RestApi.BaseUrl) is not null:
                return await TestAlignmentEndpointAsync(sensor.RestApi, sensorId, config.WarehouseCode, ct);
            default:
                // A connected stream is Healthy whichever way the sensor reads; only the message
                // differs.
                var running = _bridges.Bridges.Any(b => b.BridgeId == config.BridgeId) ? _bridges.GetLineSensor(config.BridgeId) : null;
                if (running is null || !running.IsConnected)
                    return DeviceCheckResult.Waiting("The alignment tokens ride the scale stream, which is not connected.");
                return running.IsTruckCentered
                    ? DeviceCheckResult.Healthy("Scale stream connected; the sensor reads aligned.")
                    : DeviceCheckResult.Healthy("Scale stream connected; the sensor reads not aligned.");
        }
    }

    /// <summary>
    /// This overload passes an empty warehouse code.
    /// </summary>
    public Task<DeviceCheckResult> TestAlignmentEndpointAsync(AlignmentRestApiConfig rest, string sensorId = "", CancellationToken ct = default)
        => TestAlignmentEndpointAsync(rest, sensorId, string.Empty, ct);

    public async Task<DeviceCheckResult> TestAlignmentEndpointAsync(AlignmentRestApiConfig rest, string sensorId, string warehouseCode, CancellationToken ct = default)
    {
        // The base URL is checked before any reader is built, and the URL returned by the check is
        // the one named in every message.
        if (AlignmentRestUrl.Check(rest) is not { } url)
            return DeviceCheckResult.Problem($"Alignment sensor base URL '{rest.BaseUrl}' names no host to call.");
        var reader = new RestLineSensorReader(
            rest,
            _loggerFactory.CreateLogger<RestLineSensorReader>(),
            sensorId,
            _askLmsStable is null ? null : (id, token) => _askLmsStable(id, warehouseCode, token),
            warehouseCode);
        try
        {
            // An aligned reply is Healthy. A not-aligned reply is Waiting rather than a Problem,
            // because the endpoint did answer.
            return await reader.CheckCenteredAsync(ct)
                ? DeviceCheckResult.Healthy($"{url} answered: aligned.")
                : DeviceCheckResult.Waiting($"{url} answered: not aligned.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return DeviceCheckResult.Problem($"{url} did not answer: {ex.Message}");
        }
    }

    public async Task<DeviceCheckResult> TestStabilitySensorAsync(AlignmentSensorConfig sensor, bool start, CancellationToken ct = default)
    {
        // Start and Stop use the sensor's own DeviceId, not the resolved id that the alignment
        // checks use. So an empty DeviceId sends no deviceid parameter.
        var url = start ? WbmsSensorUrl.Start(sensor) : WbmsSensorUrl.Stop(sensor);
        if (url is null)
            return DeviceCheckResult.Problem("Start/Stop: enter the WBMS address.");
        try
        {
            // Each call uses a new client with the REST timeout, or 2000 ms when that timeout is
            // zero or negative. A timeout surfaces as an exception and becomes a Problem.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(sensor.RestApi.TimeoutMs > 0 ? sensor.RestApi.TimeoutMs : 2000) };
            using var response = await http.GetAsync(url, ct);
            // Any non-success status is a Problem that includes its code. For example, a 404 gives
            // "WBMS answered 404 to" followed by the URL.
            return response.IsSuccessStatusCode
                ? DeviceCheckResult.Healthy($"WBMS accepted the {(start ? "start" : "stop")} ({(int)response.StatusCode}).")
                : DeviceCheckResult.Problem($"WBMS answered {(int)response.StatusCode} to {url}.");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return DeviceCheckResult.Problem($"WBMS did not answer at {url}: {ex.Message}");
        }
    }
}
