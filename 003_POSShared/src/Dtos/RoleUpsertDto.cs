namespace POS.Shared.Dtos;

public class RoleUpsertDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> PermissionCodes { get; set; } = new();
}
