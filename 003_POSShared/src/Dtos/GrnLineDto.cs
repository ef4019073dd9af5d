/*
 * One received line of a GRN. It holds quantities, cost before and after tax, discount, tax rate
 * and amount, MRP, selling price, batch and expiry data, and serial numbers.
 */
namespace POS.Shared.Dtos;

public class GrnLineDto
{
    public int Id { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string BatchNumber { get; set; } = string.Empty;
    public decimal CostPriceExcludingTax { get; set; }
    public decimal CostPriceIncludingTax { get; set; }
    public decimal DiscountAmount { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// The free, received, returned and returnable quantities are separate ints; this class does
    /// not relate them to one another.
    /// </summary>
    public int FreeQuantity { get; set; }
    public string HsnCode { get; set; } = string.Empty;
    public decimal LineTotal { get; set; }
    public decimal Mrp { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public int QuantityReceived { get; set; }
    public int ReturnableQuantity { get; set; }
    public int ReturnedQuantity { get; set; }
    public decimal SellingPrice { get; set; }
    /// <summary>
    /// Starts as an empty list, so a line without serials holds no entries rather than null.
    /// </summary>
    public List<string> SerialNumbers { get; set; } = new();
    public decimal TaxAmount { get; set; }
    public decimal TaxRate { get; set; }
    public string VariantName { get; set; } = string.Empty;
}
