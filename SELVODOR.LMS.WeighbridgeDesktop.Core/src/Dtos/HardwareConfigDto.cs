/*
 * Holds a bridge's identity, its scale's serial port, baud rate and TCP endpoint, and the gate's
 * TCP endpoint.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class HardwareConfigDto
{
    public int BridgeId { get; init; }
    public string BridgeName { get; init; } = string.Empty;
    public string ScaleComPort { get; init; } = string.Empty;
    /// <summary>
    /// The baud rate and ports are ints, so an unset value reads as 0.
    /// </summary>
    public int ScaleBaudRate { get; init; }
    public string ScaleTcpHost { get; init; } = string.Empty;
    public int ScaleTcpPort { get; init; }
    public string GateTcpHost { get; init; } = string.Empty;
    public int GateTcpPort { get; init; }
}
