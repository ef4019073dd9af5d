/*
 * A plain data holder for a staff user's account fields. Every string defaults to empty and
 * OutletIds starts as an empty list, so none of them is null when left unset.
 */
namespace POS.Shared.Dtos;

public class StaffUserUpsertDto
{
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public List<int> OutletIds { get; set; } = new();
    public string Password { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public string UserName { get; set; } = string.Empty;
}
