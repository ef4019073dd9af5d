/*
 * Describes an authenticated user. Its outlet ids and permission codes are lists that start empty
 * rather than null.
 */
namespace POS.Shared.Dtos;

public class AuthUserDto
{
    /// <summary>
    /// ClientTenantId and StaffUserId are nullable while UserId is a plain int, so a user can exist
    /// with no tenant or staff link.
    /// </summary>
    public int? ClientTenantId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public List<int> OutletIds { get; set; } = new();
    public List<string> PermissionCodes { get; set; } = new();
    public string RoleCode { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public int? StaffUserId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserType { get; set; } = string.Empty;
}
