/*
 * One row of a product import. It holds the product fields as plain values, and its variants come
 * either as a list of ProductBulkImportVariantRowDto or as a nullable Variants string.
 */
namespace POS.Shared.Dtos;

public class ProductBulkImportRowDto
{
    public string BrandName { get; set; } = string.Empty;
    /// <summary>
    /// CategoryPath is a single string, whereas ProductUpsertDto takes a numeric CategoryId.
    /// </summary>
    public string CategoryPath { get; set; } = string.Empty;
    public decimal CessRate { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public int ExpiryAlertDays { get; set; }
    public string FoodType { get; set; } = string.Empty;
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsQuickItem { get; set; }
    public string KitchenDepartment { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public decimal PurchasePrice { get; set; }
    public int ReorderLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public decimal SalesCommissionPercent { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal SpecialPrice { get; set; }
    public int StockQuantity { get; set; }
    public decimal TaxRate { get; set; }
    public bool TrackStock { get; set; }
    public string UniversalBarcode { get; set; } = string.Empty;
    /// <summary>
    /// Uom is plain text here, as on ProductDto.
    /// </summary>
    public string Uom { get; set; } = string.Empty;
    public List<ProductBulkImportVariantRowDto> VariantRows { get; set; } = new();
    public string? Variants { get; set; }
    public decimal WholesalePrice { get; set; }
    /// <summary>
    /// RowNumber has a field of the same name on ProductBulkImportRowResultDto.
    /// </summary>
    public int RowNumber { get; set; }
}
