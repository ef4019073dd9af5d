/*
 * One stock change for a product or optional variant at an outlet: its movement type, quantity,
 * reason and an optional reference id whose kind ReferenceType gives.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities;

public class StockMovement
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public StockMovementType MovementType { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public Product? Product { get; set; }
    public int ProductId { get; set; }
    public ProductVariant? ProductVariant { get; set; }
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// ReferenceId is nullable but ReferenceType is not, so a movement with no reference still
    /// holds a type, and it reads Grn (0) if never set.
    /// </summary>
    public int? ReferenceId { get; set; }
    public ReferenceType ReferenceType { get; set; }
}
