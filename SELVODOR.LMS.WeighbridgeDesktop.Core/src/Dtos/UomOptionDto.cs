/*
 * Init-only unit option; Multiplier and Tolerance are nullable, so an unset value stays distinct
 * from zero.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>Satuan pengukuran untuk selector planning / muatan.</summary>
public sealed class UomOptionDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal? Multiplier { get; init; }
    public decimal? Tolerance { get; init; }

    /// <summary>
    /// String conversion yields Name alone.
    /// </summary>
    public override string ToString() => Name;
}
