namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// A weighbridge Line's Holland-method centering sensor (LINE 1 "BRIDGE 44",
/// LINE 2 "BRIDGE 424") — installed on the approach line before the double
/// scale so the truck is centered on the bridge before weighing. Per the
/// weighbridge 9-10 June 2026 meeting notes: "burada Gate'e karisilik
/// Line'in sensoru var" and the 3-lifeline list (truck-number QR + Holland
/// sensor + trailer-number QR — the third, Line144Sensor1Out, was never
/// actually wired into the weighing UI/backend protocol and is dropped).
///
/// This is the SINGLE source of truth for "may the operator confirm the
/// weight right now" — a manual confirm button is only an additional
/// confirmation on already-stable hardware state, never a substitute for
/// this sensor reading activated; the backend enforces the same rule
/// independently (CreateFirstWeighCommand's Holland guard).
///
/// Scoped to a Line (CalWeighBridges.Id), not a scale ID — same
/// way the scale itself is.
/// </summary>
public interface ILineSensorReader
{
    /// <summary>True only when the hardware driver is actually connected AND reports the sensor activated.</summary>
    bool IsTruckCentered { get; }

    /// <summary>
    /// Connection state only. A connected sensor can still report not centered, so IsTruckCentered
    /// needs both this and an activated reading.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>False when this line has no sensor configured at all (non-detach lines) — the weighing page treats that as "gate open" (no sensor = no gate), so the manual override button stays hidden there.</summary>
    bool IsAvailable { get; }

    /// <summary>SELVODOR.Hardware's AdamHttpLineSensorReader supports an on-demand Check; the TCP-only implementations are connection-state only.</summary>
    bool SupportsManualCheck { get; }

    /// <summary>
    /// Raised when the driver link goes up or down. While it is down, IsTruckCentered stays false.
    /// </summary>
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// Each activated/cleared transition IS the signal — the weighing page
    /// binds the manual confirm button's enabled state directly to this
    /// (SELVODOR.Hardware already decides activated = NOT cleared and only
    /// publishes on a transition, so there is no extra debounce/dedupe to do
    /// here unlike the raw TCP feed every CommandFunc hardware driver needs).
    /// </summary>
    event EventHandler<bool>? CenteredChanged;

    /// <summary>
    /// Begins the driver connection. CenteredChanged transitions arrive only while started.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// After stopping, IsConnected and IsTruckCentered fall back to false.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Active on-demand read-back (never raised on the event stream) — only
    /// meaningful when <see cref="SupportsManualCheck"/>.
    /// </summary>
    Task<bool> CheckCenteredAsync(CancellationToken ct = default);
}
