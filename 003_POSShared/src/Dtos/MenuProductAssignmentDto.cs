/*
 * One product placed on a menu, with display order, availability, and an optional price kept
 * beside the product's own selling price.
 */
namespace POS.Shared.Dtos;

public class MenuProductAssignmentDto
{
    public int Id { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool IsAvailable { get; set; }
    /// <summary>
    /// Null means no override value is stored for this product on the menu.
    /// </summary>
    public decimal? PriceOverride { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal SellingPrice { get; set; }
}
