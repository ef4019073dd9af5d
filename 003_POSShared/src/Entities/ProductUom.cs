namespace POS.Shared.Entities;

/// <summary>
/// A unit of measure with a code and a name under a nullable tenant id, plus an active flag and
/// timestamps.
/// </summary>
public class ProductUom
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
