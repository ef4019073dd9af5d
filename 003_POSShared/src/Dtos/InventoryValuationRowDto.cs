/*
 * One product or variant row of the valuation report, with catalog and tax fields, quantity, and
 * purchase, selling, wholesale and special prices. It also holds cost value, retail value and
 * potential margin as stored fields; this class does not compute them from the prices and
 * quantity.
 */
namespace POS.Shared.Dtos;

public class InventoryValuationRowDto
{
    public string Barcode { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public decimal CessRate { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public decimal CostValue { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int ExpiryAlertDays { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    /// <summary>
    /// A stored flag kept beside ReorderLevel and ReorderQuantity.
    /// </summary>
    public bool IsLowStock { get; set; }
    public decimal PotentialMargin { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public decimal PurchasePrice { get; set; }
    public int Quantity { get; set; }
    public int ReorderLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public decimal RetailValue { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal SpecialPrice { get; set; }
    public decimal TaxRate { get; set; }
    public string Uom { get; set; } = string.Empty;
    public decimal WholesalePrice { get; set; }
}
