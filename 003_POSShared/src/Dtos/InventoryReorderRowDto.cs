/*
 * One suggested reorder line for a product or variant. It holds current stock, reorder level and
 * quantity, 30-day sales, average daily sale, the suggested quantity, estimated cost, priority and
 * reason texts, and the supplier.
 */
namespace POS.Shared.Dtos;

public class InventoryReorderRowDto
{
    /// <summary>
    /// A decimal, while Sold30Days is an int.
    /// </summary>
    public decimal AverageDailySale { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public int CurrentStock { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public decimal EstimatedPurchaseCost { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public DateTime? LastPurchasedAt { get; set; }
    public string Priority { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public decimal PurchasePrice { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int ReorderLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public int Sold30Days { get; set; }
    public int SuggestedOrderQuantity { get; set; }
    /// <summary>
    /// Nullable, so a row can have no supplier id; SupplierName then stays an empty string unless
    /// set.
    /// </summary>
    public int? SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    public string Uom { get; set; } = string.Empty;
}
