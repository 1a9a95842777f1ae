/*
 * Describes a user's detail as a tree: the user maps to business units, and each unit lists its
 * warehouses.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;

public sealed class UserDetailDto
{
    public string Id { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so an object built without mappings iterates as empty.
    /// </summary>
    public List<UserDetailBusinessUnitDto> BusinessUnitMappings { get; init; } = [];
}

public sealed class UserDetailBusinessUnitDto
{
    public string BusinessUnitCode { get; init; } = string.Empty;
    public string BusinessUnitName { get; init; } = string.Empty;
    public List<UserDetailWarehouseDto> Warehouses { get; init; } = [];
}

public sealed class UserDetailWarehouseDto
{
    public string WarehouseCode { get; init; } = string.Empty;
    public string WarehouseName { get; init; } = string.Empty;
}
