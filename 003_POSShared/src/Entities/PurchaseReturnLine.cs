/*
 * One returned item: the receipt line it comes from, the product and optional variant, quantity,
 * unit cost, a stored line total and name copies.
 */
namespace POS.Shared.Entities;

public class PurchaseReturnLine
{
    public int Id { get; set; }
    public int GoodsReceiptNoteLineId { get; set; }
    public decimal LineTotal { get; set; }
    public int ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public int QuantityReturned { get; set; }
    public decimal UnitCost { get; set; }
    public string VariantNameSnapshot { get; set; } = string.Empty;
}
