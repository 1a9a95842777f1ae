namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Active plan for a truck.
/// </summary>
public sealed class TruckActivePlanDto
{
    /// <summary>
    /// Null when the back end sends no transporter method for the plan.
    /// </summary>
    public string? TransporterMethod { get; init; }
}
