/*
 * Describes one product as read back. It holds pricing, tax, stock, reorder, classification and
 * tracking fields, the names of its category and outlet, timestamps, and its variants as a list of
 * ProductVariantDto.
 */
namespace POS.Shared.Dtos;

public class ProductDto
{
    public int Id { get; set; }
    /// <summary>
    /// Barcode and UniversalBarcode are two separate strings, each starting empty.
    /// </summary>
    public string Barcode { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    /// <summary>
    /// CategoryId is a non-null int, while OutletId and OutletName are nullable.
    /// </summary>
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal CessRate { get; set; }
    public int? ClientTenantId { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt and UpdatedAt are plain DateTime values, and this type sets no kind on them.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public int ExpiryAlertDays { get; set; }
    public string FoodType { get; set; } = string.Empty;
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsQuickItem { get; set; }
    public string KitchenDepartment { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? OutletId { get; set; }
    public string? OutletName { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    /// <summary>
    /// The purchase, selling, special and wholesale prices and the cess, tax and commission rates
    /// are decimals with no range set here.
    /// </summary>
    public decimal PurchasePrice { get; set; }
    public int ReorderLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public decimal SalesCommissionPercent { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal SpecialPrice { get; set; }
    public int StockQuantity { get; set; }
    public decimal TaxRate { get; set; }
    public bool TrackStock { get; set; }
    public string TrackingMode { get; set; } = string.Empty;
    public string UniversalBarcode { get; set; } = string.Empty;
    public string Uom { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Variants starts empty.
    /// </summary>
    public List<ProductVariantDto> Variants { get; set; } = new();
    public int WarrantyMonths { get; set; }
    public decimal WholesalePrice { get; set; }
}
