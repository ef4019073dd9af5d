/*
 * Carries a variant for create or update; it matches ProductVariantDto except that it has no
 * ProductId.
 */
namespace POS.Shared.Dtos;

public class ProductVariantUpsertDto
{
    public int Id { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal PurchasePrice { get; set; }
    public int ReorderLevel { get; set; }
    public decimal SellingPrice { get; set; }
    public int StockQuantity { get; set; }
    public bool TrackStock { get; set; }
    public string UniversalBarcode { get; set; } = string.Empty;
}
