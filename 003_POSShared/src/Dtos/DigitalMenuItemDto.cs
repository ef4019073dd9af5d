/*
 * One orderable product on a digital menu, with its price, availability and stock flags, and a
 * variant list of DigitalMenuVariantDto.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuItemDto
{
    public int AvailableStock { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FoodType { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public decimal Price { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public bool TrackStock { get; set; }
    /// <summary>
    /// Empty by default, so an item without variants holds an empty list, not null.
    /// </summary>
    public List<DigitalMenuVariantDto> Variants { get; set; } = new();
}
