/*
 * A goods receipt from a supplier into an outlet, holding header totals plus its
 * GoodsReceiptNoteLine entries and PurchaseReturn records in lists that start empty. SubTotal,
 * TaxTotal, DiscountTotal, OtherCharges, RoundOff, GrandTotal and AmountPaid are stored fields;
 * nothing in this class computes them from the lines.
 */
namespace POS.Shared.Entities;

public class GoodsReceiptNote
{
    public int Id { get; set; }
    public decimal AmountPaid { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public DateTime GrnDate { get; set; }
    public string GrnNumber { get; set; } = string.Empty;
    public string GstType { get; set; } = string.Empty;
    /// <summary>
    /// HasPurchaseOrder is kept beside PurchaseOrderNumber, which defaults to empty.
    /// </summary>
    public bool HasPurchaseOrder { get; set; }
    public ICollection<GoodsReceiptNoteLine> Lines { get; set; } = new List<GoodsReceiptNoteLine>();
    public string? Notes { get; set; }
    public decimal OtherCharges { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    public ICollection<PurchaseReturn> PurchaseReturns { get; set; } = new List<PurchaseReturn>();
    public decimal RoundOff { get; set; }
    /// <summary>
    /// Status is a free string and CompletedAt is a nullable time; this class does not tie the two
    /// together.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public Supplier? Supplier { get; set; }
    public int SupplierId { get; set; }
    public DateTime? SupplierInvoiceDate { get; set; }
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
    public decimal TaxTotal { get; set; }
    public DateTime UpdatedAt { get; set; }
}
