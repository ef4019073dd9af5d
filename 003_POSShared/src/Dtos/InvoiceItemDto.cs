/*
 * One sold line of an invoice. It holds quantity, unit price, discount, tax rate and amount, line
 * total, GST and HSN text, commission figures and the serial numbers sold.
 */
namespace POS.Shared.Dtos;

public class InvoiceItemDto
{
    public decimal CommissionEligibleAmount { get; set; }
    public decimal Discount { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public decimal LineTotal { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// The variant id and name are both nullable, so a line for a product without a variant can
    /// leave them null.
    /// </summary>
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public decimal SalesCommissionAmount { get; set; }
    public decimal SalesCommissionPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal UnitPrice { get; set; }
    public string? VariantName { get; set; }
    /// <summary>
    /// Empty by default, so a line without serials holds no entries.
    /// </summary>
    public List<string> SerialNumbers { get; set; } = new();
}
