namespace POS.Shared.Dtos;

public class StaffUserUpsertDto
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public List<int> OutletIds { get; set; } = new();
    public string Password { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public string UserName { get; set; } = string.Empty;
}
