namespace POS.Shared.Entities;

/// <summary>
/// A variant of a product, linked by ProductId, with its own barcode, price, cost, stock count,
/// tracking flag and reorder level. IsDefault is a per-row flag; nothing in this class limits it to
/// one variant per product.
/// </summary>
public class ProductVariant
{
    public int Id { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal SellingPrice { get; set; }
    public int StockQuantity { get; set; }
    public bool TrackStock { get; set; }
    public int? ClientTenantId { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public decimal PurchasePrice { get; set; }
    public int ReorderLevel { get; set; }
    public string UniversalBarcode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public Product? Product { get; set; }
}
