namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Line health light on the bridge card. Waiting (yellow) = intentionally idle.
/// Problem (red) = should be ready but isn't.
/// </summary>
public enum DeviceHealth
{
    Healthy,
    Waiting,
    Problem
}

/// <summary>
/// Health plus operator text; Waiting is an intended idle state, not a fault.
/// </summary>
public sealed record DeviceCheckResult(DeviceHealth Health, string Message)
{
    public static DeviceCheckResult Healthy(string message) => new(DeviceHealth.Healthy, message);
    public static DeviceCheckResult Waiting(string message) => new(DeviceHealth.Waiting, message);
    public static DeviceCheckResult Problem(string message) => new(DeviceHealth.Problem, message);
}
