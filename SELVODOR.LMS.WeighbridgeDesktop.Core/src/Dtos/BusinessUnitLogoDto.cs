/*
 * Pairs a business unit code and name, both empty by default, with a nullable logo URL.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class BusinessUnitLogoDto
{
    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? LogoUrl { get; init; }
}
