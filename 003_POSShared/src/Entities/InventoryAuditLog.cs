/*
 * One audit entry for a product, optionally a variant, with the before and after values kept as
 * strings, an action name and a nullable actor name.
 */
namespace POS.Shared.Entities;

public class InventoryAuditLog
{
    public int Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? ActorName { get; set; }
    public string AfterValue { get; set; } = string.Empty;
    public string BeforeValue { get; set; } = string.Empty;
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public Product? Product { get; set; }
    public int ProductId { get; set; }
    public ProductVariant? ProductVariant { get; set; }
    public int? ProductVariantId { get; set; }
}
