/*
 * Describes a staff user: name, email, phone, role, active state, assigned outlets and whether a
 * password and a PIN are set.
 */
namespace POS.Shared.Dtos;

public class StaffUserDto
{
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// HasPassword and HasPin are flags only; this type carries no password or PIN value.
    /// </summary>
    public bool HasPassword { get; set; }
    public bool HasPin { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Outlets appear twice, once as a list of ids and once as a single OutletNames string.
    /// </summary>
    public List<int> OutletIds { get; set; } = new();
    public string OutletNames { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}
