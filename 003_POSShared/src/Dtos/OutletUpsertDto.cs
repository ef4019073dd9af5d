namespace POS.Shared.Dtos;

public class OutletUpsertDto
{
    public string City { get; set; } = string.Empty;
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
