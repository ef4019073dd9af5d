/*
 * One product or variant stock row, with catalog, price and tax data and the quantity and value on
 * hand. It has stored flags for low stock, out of stock, expiry and tax mapping. These flags are
 * plain fields; this class does not work them out from the quantity, reorder level or expiry date.
 */
namespace POS.Shared.Dtos;

public class InventoryProductDto
{
    public string Barcode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public decimal CessRate { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int ExpiryAlertDays { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsExpired { get; set; }
    public bool IsLowStock { get; set; }
    public bool IsNearExpiry { get; set; }
    public bool IsOutOfStock { get; set; }
    public bool IsTaxMapped { get; set; }
    /// <summary>
    /// Nullable, so a row with no expiry data carries null.
    /// </summary>
    public DateTime? LatestExpiryDate { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public decimal PurchasePrice { get; set; }
    public int ReorderLevel { get; set; }
    public decimal SellingPrice { get; set; }
    public int StockQuantity { get; set; }
    public decimal StockValue { get; set; }
    public decimal TaxRate { get; set; }
    public bool TrackStock { get; set; }
    public string VariantName { get; set; } = string.Empty;
}
