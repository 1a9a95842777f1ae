namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Business unit header fields for printed slips.
/// </summary>
public interface IBusinessUnitBrandingProvider
{
    /// <summary>
    /// Supplies header fields for printed slips.
    /// </summary>
    Task<BusinessUnitBranding> GetAsync(CancellationToken ct = default);
}
