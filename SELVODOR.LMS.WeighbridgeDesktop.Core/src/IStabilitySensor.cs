namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Completes a scale's emptiness-stability clock from OUTSIDE the scale —
/// "optik sensör bekleme süresini kesip dengeyi sağlar" (1-2 June 2026
/// meet notes, Holland/Poland, verified field note). Some sites
/// mount a separate photoelectric sensor purely to gate weighing — when
/// <see cref="IsUsed"/> is TRUE, <see cref="IScaleReader"/>'s own
/// "emptiness has persisted" timer is satisfied the moment this sensor
/// reports truck-present, instead of waiting the full default hold, and
/// the operator can confirm the weight without waiting for the scale's
/// own stability flag.
/// </summary>
public interface IStabilitySensor
{
    /// <summary>
    /// True only when a sensor is configured pointing at an installed
    /// implementation (<c>FKSWE_*_URL</c> env var + client) — NOT when
    /// the hardware row merely has an unused port number sitting there.
    /// </summary>
    bool IsUsed { get; }

    /// <summary>
    /// Whether the sensor clock is currently active. It is meaningful only when IsUsed is true.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// The bool result reports whether the sensor accepted the command.
    /// </summary>
    Task<bool> StartAsync(CancellationToken ct = default);
    Task<bool> StopAsync(CancellationToken ct = default);
    /// <summary>
    /// Restarts the sensor's wait, for example between trucks.
    /// </summary>
    Task<bool> ResetAsync(CancellationToken ct = default);
}
