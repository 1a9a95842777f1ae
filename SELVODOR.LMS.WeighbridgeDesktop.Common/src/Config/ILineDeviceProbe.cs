/*
 * Declares the device checks a line runs, each returning a health level with a message.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Runtime device checks for the selected line (scanner, alignment sensor, etc.).
/// </summary>
public interface ILineDeviceProbe
{
    Task<DeviceCheckResult> CheckScannerAsync(BridgeConfig config, CancellationToken ct = default);
    Task<DeviceCheckResult> CheckAlignmentSensorAsync(BridgeConfig config, CancellationToken ct = default);

    /// <summary>
    /// Defaults the sensor id; the overload below also takes a warehouse code.
    /// </summary>
    Task<DeviceCheckResult> TestAlignmentEndpointAsync(
        AlignmentRestApiConfig rest,
        string sensorId = "",
        CancellationToken ct = default);

    Task<DeviceCheckResult> TestAlignmentEndpointAsync(
        AlignmentRestApiConfig rest,
        string sensorId,
        string warehouseCode,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the whole sensor config rather than just its REST settings, plus a start flag.
    /// </summary>
    Task<DeviceCheckResult> TestStabilitySensorAsync(
        AlignmentSensorConfig sensor,
        bool start,
        CancellationToken ct = default);
}
