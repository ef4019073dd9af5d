/*
 * A summary row for listing GRNs. It has the number, dates, status text, outlet and supplier
 * references, item count and grand total, without the line detail that GrnDetailDto holds.
 */
namespace POS.Shared.Dtos;

public class GrnListDto
{
    public int Id { get; set; }
    public decimal GrandTotal { get; set; }
    public DateTime GrnDate { get; set; }
    public string GrnNumber { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SupplierGstin { get; set; } = string.Empty;
    public int SupplierId { get; set; }
    public DateTime? SupplierInvoiceDate { get; set; }
    public string SupplierInvoiceNumber { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
}
