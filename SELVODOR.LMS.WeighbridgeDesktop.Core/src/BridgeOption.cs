using System;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// One bridge from <c>GET /api/v1/bridges</c>: the physical scale plus, when known,
/// the weighbridge line it belongs to. Plain DTO - no UI references.
/// </summary>
public sealed class BridgeOption
{
    public int BridgeId { get; init; }
    public string BridgeName { get; init; } = string.Empty;
    /// <summary>
    /// This is null when the bridge is not yet assigned to a weighbridge line.
    /// </summary>
    public Guid? LineId { get; init; }
}
