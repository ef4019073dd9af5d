/*
 * Input for saving a GRN: header fields plus its lines as GrnLineUpsertDto. The only money fields
 * it carries are the amount paid and other charges.
 */
namespace POS.Shared.Dtos;

public class GrnUpsertDto
{
    public int Id { get; set; }
    public decimal AmountPaid { get; set; }
    public DateTime GrnDate { get; set; }
    public string GstType { get; set; } = string.Empty;
    public bool HasPurchaseOrder { get; set; }
    /// <summary>
    /// Empty by default, so a GRN built without lines carries an empty list.
    /// </summary>
    public List<GrnLineUpsertDto> Lines { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
    public decimal OtherCharges { get; set; }
    public int OutletId { get; set; }
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public DateTime? SupplierInvoiceDate { get; set; }
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
}
