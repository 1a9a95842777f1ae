namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

/// <summary>
/// Screen arrangement, either tabs or columns.
/// </summary>
public enum BridgeLayout
{
    Tabs,
    Columns
}

public enum OperationMode
{
    Inbound,
    Outbound,
    Export
}

public enum WeighStage
{
    WbIn,
    WbOut
}

public enum WeighingMode
{
    EmptyWeight,
    FullWeight
}

/// <summary>
/// First weigh, second weigh, then completed once both weights are taken.
/// </summary>
public enum WeighingStage
{
    FirstWeigh,
    SecondWeigh,
    Completed
}

/// <summary>What the first weigh of a WB IN weighed: the loaded or the empty vehicle.</summary>
public enum FirstWeightKind
{
    LoadedVehicle,
    EmptyVehicle
}
