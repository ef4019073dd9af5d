/*
 * Full view of one GRN. It has header money fields as decimals, supplier and supplier-invoice
 * references, an optional purchase order reference and its lines as GrnLineDto. ItemCount is a
 * separate stored field, so this class does not derive it from Lines.
 */
namespace POS.Shared.Dtos;

public class GrnDetailDto
{
    public int Id { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public DateTime GrnDate { get; set; }
    public string GrnNumber { get; set; } = string.Empty;
    public string GstType { get; set; } = string.Empty;
    public bool HasPurchaseOrder { get; set; }
    public int ItemCount { get; set; }
    public List<GrnLineDto> Lines { get; set; } = new();
    /// <summary>
    /// Nullable here, while GrnUpsertDto uses a non-null string that defaults to empty.
    /// </summary>
    public string? Notes { get; set; }
    public decimal OtherCharges { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    public decimal RoundOff { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public string SupplierGstin { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    /// <summary>
    /// The supplier invoice date is nullable; GrnDate is not.
    /// </summary>
    public DateTime? SupplierInvoiceDate { get; set; }
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public decimal TaxTotal { get; set; }
}
