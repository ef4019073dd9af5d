/*
 * One product row of a purchase order, holding the suggested quantity, unit cost and line total,
 * current stock and reorder level, and text copies of barcode, category, product and variant
 * names.
 */
namespace POS.Shared.Entities;

public class PurchaseOrderLine
{
    public int Id { get; set; }
    public string BarcodeSnapshot { get; set; } = string.Empty;
    public string CategoryNameSnapshot { get; set; } = string.Empty;
    public int CurrentStock { get; set; }
    /// <summary>
    /// LineTotal is stored as given; nothing in the class recomputes it from SuggestedQuantity and
    /// UnitCost, so code that changes either must set it too.
    /// </summary>
    public decimal LineTotal { get; set; }
    public int ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public int ReorderLevel { get; set; }
    public int SuggestedQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public string VariantNameSnapshot { get; set; } = string.Empty;
    public Product? Product { get; set; }
    public ProductVariant? ProductVariant { get; set; }
}
