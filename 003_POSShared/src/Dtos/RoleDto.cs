/*
 * Describes a role by code, name, description, active and system flags, permission codes as
 * strings, and a user count.
 */
namespace POS.Shared.Dtos;

public class RoleDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// IsSystem and UserCount appear only here, not on RoleUpsertDto.
    /// </summary>
    public bool IsSystem { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> PermissionCodes { get; set; } = new();
    public int UserCount { get; set; }
}
