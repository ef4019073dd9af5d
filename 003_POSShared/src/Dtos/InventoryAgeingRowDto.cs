/*
 * One product or variant row of the ageing report. It has catalog and tax fields, the quantity and
 * value on hand, last received and sold times, and quantities sold over 30 and 90 days. It also
 * carries the bucket label and a recommendation text.
 */
namespace POS.Shared.Dtos;

public class InventoryAgeingRowDto
{
    public string Barcode { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// An int, while LastSoldAt is nullable, so a row with no recorded sale still carries a number
    /// here.
    /// </summary>
    public int DaysSinceLastSale { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int ExpiryAlertDays { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public DateTime? LastReceivedAt { get; set; }
    public DateTime? LastSoldAt { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    /// <summary>
    /// Nullable, so a row can refer to a product with no variant id.
    /// </summary>
    public int? ProductVariantId { get; set; }
    public decimal PurchasePrice { get; set; }
    public int Quantity { get; set; }
    public int QuantitySold30Days { get; set; }
    public int QuantitySold90Days { get; set; }
    public string Recommendation { get; set; } = string.Empty;
    public decimal StockValue { get; set; }
    public decimal TaxRate { get; set; }
    public string Uom { get; set; } = string.Empty;
}
