/*
 * Describes one permission by code, name, description, group name, active flag and an integer
 * DisplayOrder.
 */
namespace POS.Shared.Dtos;

public class PermissionDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// DisplayOrder is a plain int, and nothing here keeps it unique within a group.
    /// </summary>
    public int DisplayOrder { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
}
