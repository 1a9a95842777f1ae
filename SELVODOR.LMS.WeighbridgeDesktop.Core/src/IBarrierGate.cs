namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Physical barrier (boom / gate) controller — part of the hardware trio with
/// the scale and the QR scanner. <c>GateHardwareService</c> implements it over
/// SELVODOR.Hardware.Gate + a Relay8 board and is registered as a singleton the
/// moment a line has an active barrier with controller PORT or REST.
///
/// Nothing triggers the gate automatically yet — confirmed design decision:
/// it is opened/closed manually from the weighing page for now.
/// </summary>
public interface IBarrierGate
{
    /// <summary>
    /// Last state reported by the controller. StatusChanged carries each new value.
    /// </summary>
    GateStatus Status { get; }
    bool IsConnected { get; }

    /// <summary>
    /// Raised for every status transition, including Error.
    /// </summary>
    event EventHandler<GateStatus>? StatusChanged;
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// Starts the controller connection. Open and close calls go through the controller connection
    /// this starts.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// Stops the controller. Any later open or close needs StartAsync first.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>Opens and STAYS open (no automatic close timer).</summary>
    Task<bool> OpenAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens and lets the background loop close it after the warehouse
    /// <c>timeToClose</c>. One-shot: the request is consumed, so a following
    /// <see cref="OpenAsync"/> keeps it open again until CloseAsync.
    /// </summary>
    Task<bool> OpenWithAutoCloseAsync(CancellationToken ct = default);

    /// <summary>Closes now (clears any pending auto-close first).</summary>
    Task<bool> CloseAsync(CancellationToken ct = default);
}
