/*
 * A supplier order for one outlet, holding its lines, estimated and sub totals, a text status,
 * notes and an optional tenant. Supplier and Outlet are nullable navigations beside their Id
 * columns, so code reading them must handle null even when the matching Id is set.
 */
namespace POS.Shared.Entities;

public class PurchaseOrder
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal EstimatedTotal { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new order never has a null Lines.
    /// </summary>
    public ICollection<PurchaseOrderLine> Lines { get; set; } = new List<PurchaseOrderLine>();
    public string? Notes { get; set; }
    public DateTime OrderDate { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public Supplier? Supplier { get; set; }
    public int SupplierId { get; set; }
    public DateTime UpdatedAt { get; set; }
}
