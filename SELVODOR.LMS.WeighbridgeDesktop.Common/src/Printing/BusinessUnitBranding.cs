namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Per-document branding for a business unit: its code, company name and
/// letterhead logo, so every rendered slip page lands the matching BU's
/// letterhead independent of which document the operator is printing.
/// </summary>
public sealed record BusinessUnitBranding(string Code, string Name, byte[] LogoPng)
{
    /// <summary>No branding configured — receipt prints without a letterhead.</summary>
    public static readonly BusinessUnitBranding None = new(string.Empty, string.Empty, Array.Empty<byte>());
}
