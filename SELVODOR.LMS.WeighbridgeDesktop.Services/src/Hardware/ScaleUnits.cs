namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// One weighment in kilograms, whatever unit the indicator displayed.
///
/// Shared by the profiles that carry their own unit field. The unit is
/// compared case-insensitively, so "kg" and "KG" read the same.
/// </summary>
internal static class ScaleUnits
{
    /// <summary>
    /// The factor that turns a reading in <paramref name="unit"/> into
    /// kilograms, or <c>null</c> for a unit this build does not know — a
    /// parser has no business multiplying a reading by a factor it has
    /// invented.
    /// </summary>
    public static decimal? ToKilograms(string unit) => (unit ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "KG" or "" => 1m,
        "G" => 0.001m,
        "T" => 1000m,
        "LB" => 0.45359237m,
        _ => null,
    };
}
