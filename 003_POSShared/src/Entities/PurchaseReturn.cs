/*
 * A return of goods to a supplier. Each return is tied to one goods receipt note, one outlet and
 * one supplier, and holds its lines, reason, number, date, notes and optional tenant.
 */
namespace POS.Shared.Entities;

public class PurchaseReturn
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public GoodsReceiptNote? GoodsReceiptNote { get; set; }
    public int GoodsReceiptNoteId { get; set; }
    /// <summary>
    /// ItemCount and TotalAmount are plain stored values, and nothing here keeps them in step with
    /// Lines.
    /// </summary>
    public int ItemCount { get; set; }
    public ICollection<PurchaseReturnLine> Lines { get; set; } = new List<PurchaseReturnLine>();
    public string? Notes { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime ReturnDate { get; set; }
    public string ReturnNumber { get; set; } = string.Empty;
    public Supplier? Supplier { get; set; }
    public int SupplierId { get; set; }
    public decimal TotalAmount { get; set; }
}
