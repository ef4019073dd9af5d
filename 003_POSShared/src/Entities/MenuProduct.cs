namespace POS.Shared.Entities;

/// <summary>
/// Places a product on a menu with a display order, an availability flag and a nullable
/// PriceOverride. Product starts as null! until it is assigned.
/// </summary>
public class MenuProduct
{
    public int Id { get; set; }
    public decimal? PriceOverride { get; set; }
    public Product Product { get; set; } = null!;
    public int DisplayOrder { get; set; }
    public Menu? Menu { get; set; }
    public bool IsAvailable { get; set; }
    public int ProductId { get; set; }
}
