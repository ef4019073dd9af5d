/*
 * Carries a role for create or update, with its permissions as a list of code strings that starts
 * empty.
 */
namespace POS.Shared.Dtos;

public class RoleUpsertDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> PermissionCodes { get; set; } = new();
}
