/*
 * Describes one purchase order with its number, status, date, supplier, outlet, lines and summary
 * figures.
 */
namespace POS.Shared.Dtos;

public class PurchaseOrderDto
{
    public int Id { get; set; }
    /// <summary>
    /// EstimatedTotal, ItemCount and SuggestedQuantity are stored on the order; this type does not
    /// compute them from Lines.
    /// </summary>
    public decimal EstimatedTotal { get; set; }
    public int ItemCount { get; set; }
    public List<PurchaseOrderLineDto> Lines { get; set; } = new();
    /// <summary>
    /// Notes is nullable here, while PurchaseOrderCreateFromReorderDto starts it as an empty
    /// string.
    /// </summary>
    public string? Notes { get; set; }
    public DateTime OrderDate { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int SuggestedQuantity { get; set; }
    public int SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
}
