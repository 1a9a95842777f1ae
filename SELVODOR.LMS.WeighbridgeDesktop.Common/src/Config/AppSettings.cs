using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Device-local settings — host URL, log level, print font — not operational config.
/// Operational values (cut-offs, tolerance, file paths, sensor thresholds) are server-system
/// parameters resolved over the API (LMS-PRD-Weighbridge-Configuration §2.1), cached in
/// <see cref="Core.Abstractions.ISystemParameterProvider"/>. Stays POCO — no WPF/WinForms (ADR-0002).
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The slip printer's page size. <see cref="BridgeLayout.Landscape"/> prints
    /// ITL-WBM-FRM-0033's original wide layout; <see cref="BridgeLayout.Portrait"/> prints
    /// the narrow A06 form layout without vehicle-type checkboxes.
    /// </summary>
    public BridgeLayout BridgeLayout { get; set; }

    /// <summary>The gate ACTIONS this PC runs. A one-gate PC serves only its gate's screens.</summary>
    public WeighStageSelection WeighStageSelection { get; set; }

    /// <summary>
    /// Seconds between background host reachability probes. Local device config (not a
    /// server-side system parameter) so a slow/flaky gate network can be tuned per-deployment.
    /// </summary>
    public int HealthProbeIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// Company/facility name printed on weighment slips. Matches the controlled document's
    /// data element. Empty = omit the name cell (logo alone still identifies the company).
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;

    /// <summary>
    /// Serilog minimum level: Debug | Information | Warning | Error. Local device config,
    /// not a server-side system parameter — raised to Debug per-device for troubleshooting
    /// (LMS-PRD-Weighbridge-Configuration §2.2).
    /// </summary>
    public string LogMinimumLevel { get; set; } = "Information";

    /// <summary>
    /// UI scale for the entire shell, in percent. Increase it for bigger inputs and readouts —
    /// unattended weighbridge PCs run at great viewing distance, and a Full HD panel at 100%
    /// renders fields below a usable typing size.
    /// </summary>
    public int UiScalePercent { get; set; } = 100;

    /// <summary>
    /// Whether this PC serves the two gate actions.
    /// </summary>
    public bool ServesGateIn { get; set; } = true;
    /// <summary>
    /// Both flags default to true, so an unconfigured PC serves both gates.
    /// </summary>
    public bool ServesGateOut { get; set; } = true;

    /// <summary>True when this PC runs ACTIONS at <paramref name="area"/>. With neither gate flagged, the
    /// historical both-gates behaviour applies rather than serving nothing.</summary>
    public bool Serves(GateArea area) => ServesGateIn || ServesGateOut
        ? area == GateArea.In ? ServesGateIn : ServesGateOut
        : true;
}
