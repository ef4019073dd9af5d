namespace POS.Shared.Dtos;

public class RoleDto
{
}
