/*
 * A supplier record with name, phone, Gstin, an optional address, an active flag, an optional
 * tenant and creation and update times.
 */
namespace POS.Shared.Entities;

public class Supplier
{
    public int Id { get; set; }
    public string? Address { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Gstin { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
