/*
 * Describes a recorded purchase return with its number, date, goods receipt note, supplier,
 * outlet, reason, lines and totals.
 */
namespace POS.Shared.Dtos;

public class PurchaseReturnDto
{
    public int Id { get; set; }
    public int GoodsReceiptNoteId { get; set; }
    public string GrnNumber { get; set; } = string.Empty;
    /// <summary>
    /// ItemCount and TotalAmount are stored values, set apart from Lines here.
    /// </summary>
    public int ItemCount { get; set; }
    public List<PurchaseReturnLineDto> Lines { get; set; } = new();
    /// <summary>
    /// Notes is nullable here, while PurchaseReturnCreateDto starts it as an empty string.
    /// </summary>
    public string? Notes { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public string ReturnNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}
