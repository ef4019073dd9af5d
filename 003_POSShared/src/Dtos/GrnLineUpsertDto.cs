/*
 * Input for one GRN line, with entered prices, quantities, batch, expiry and serials. It lacks the
 * id, names, barcode, line total, tax amount and return counts that GrnLineDto carries.
 */
namespace POS.Shared.Dtos;

public class GrnLineUpsertDto
{
    public string BatchNumber { get; set; } = string.Empty;
    public decimal CostPriceExcludingTax { get; set; }
    public decimal CostPriceIncludingTax { get; set; }
    public decimal DiscountAmount { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public int FreeQuantity { get; set; }
    public string HsnCode { get; set; } = string.Empty;
    public decimal Mrp { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int QuantityReceived { get; set; }
    public decimal SellingPrice { get; set; }
    public List<string> SerialNumbers { get; set; } = new();
    public decimal TaxRate { get; set; }
}
