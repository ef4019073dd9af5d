namespace POS.Shared.Dtos;

public class PermissionDto
{
    public string Code { get; set; } = string.Empty;
}
