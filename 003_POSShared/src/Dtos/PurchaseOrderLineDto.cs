/*
 * One purchase order line for a product and an optional variant, with current stock, reorder
 * level, suggested quantity, unit cost, selling price and tax rate.
 */
namespace POS.Shared.Dtos;

public class PurchaseOrderLineDto
{
    public string Barcode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public int CurrentStock { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    /// <summary>
    /// LineTotal is a stored decimal, and this type does not compute it from UnitCost and
    /// SuggestedQuantity.
    /// </summary>
    public decimal LineTotal { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int ReorderLevel { get; set; }
    public decimal SellingPrice { get; set; }
    public int SuggestedQuantity { get; set; }
    public decimal TaxRate { get; set; }
    public decimal UnitCost { get; set; }
}
