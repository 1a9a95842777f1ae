/*
 * Holds a bridge's id, name and default operation mode, defaulting to bridge 1 and inbound.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public sealed class BridgeSettings
{
    public int BridgeId { get; set; } = 1;
    public string BridgeName { get; set; } = "Bridge 1";
    public OperationMode DefaultOperationMode { get; set; } = OperationMode.Inbound;
}
