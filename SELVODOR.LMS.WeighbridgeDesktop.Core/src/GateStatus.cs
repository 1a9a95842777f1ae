namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>State of a physical barrier (boom / gate).</summary>
public enum GateStatus
{
    /// <summary>
    /// Closed is the first member, so it is the default value of an uninitialised GateStatus.
    /// </summary>
    Closed,
    Opening,
    Open,
    Closing,
    /// <summary>
    /// A fault state, separate from the four motion states.
    /// </summary>
    Error,
}
