using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// SignalR push boundary used by the China station / LINE144 path.
/// The transport hosts the connection; Core owns the stable event contract.
/// </summary>
public interface ISensorStatusStream
{
    /// <summary>
    /// Pushed state changes, with the same DTO shape as GetSensorStatusAsync returns.
    /// </summary>
    event EventHandler<SensorStatusDto>? SensorChanged;

    /// <summary>
    /// Subscribes to the given sensor ids. SensorChanged then fires for those sensors only.
    /// </summary>
    Task WatchAsync(IEnumerable<string> sensorIds, CancellationToken ct = default);
}
