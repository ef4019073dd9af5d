/*
 * One returned line, tied to a goods receipt note line by id, with quantity, unit cost, line total
 * and names.
 */
namespace POS.Shared.Dtos;

public class PurchaseReturnLineDto
{
    public int GoodsReceiptNoteLineId { get; set; }
    public decimal LineTotal { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// QuantityReturned is an int with no bound set here.
    /// </summary>
    public int QuantityReturned { get; set; }
    public decimal UnitCost { get; set; }
    public string VariantName { get; set; } = string.Empty;
}
