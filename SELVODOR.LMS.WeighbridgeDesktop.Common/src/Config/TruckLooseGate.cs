using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Pure gate/crossing rules for truck first-in and outbound dual-axle flows (unit-testable).
/// </summary>
public static class TruckLooseGate
{
	/// <summary>Opens on scan when a gate pass is set, except on the Out lane once a truck's second-in is recorded.</summary>
	public static bool OpensOnScan(string? gatePassOnlyAt, DateTime? truckSecondInAt, GateArea lane) =>
		!string.IsNullOrWhiteSpace(gatePassOnlyAt) && (lane != GateArea.Out || truckSecondInAt is null);

	/// <summary>Which lane this weigh leg's gate opens on: the first leg opens In, the second leg
	/// opens Out; an unknown leg falls back to the station's lane.</summary>
	/// <param name="chosen">Which leg the operator picked for this weigh; null = unknown.</param>
	/// <param name="lane">The physical lane this station belongs to.</param>
	public static GateArea CrossingAt(
		GateArea lane,
		WeighStage? chosen) =>
		chosen switch
		{
			WeighStage.WbIn => GateArea.In,
			WeighStage.WbOut => GateArea.Out,
			_ => lane
		};
}
