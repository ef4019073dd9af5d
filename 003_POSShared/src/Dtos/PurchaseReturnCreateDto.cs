/*
 * Carries a purchase return against one goods receipt note, with a reason, notes and the lines to
 * return.
 */
namespace POS.Shared.Dtos;

public class PurchaseReturnCreateDto
{
    public int GoodsReceiptNoteId { get; set; }
    public List<PurchaseReturnLineDto> Lines { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
