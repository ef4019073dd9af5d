/*
 * One variant choice of a digital menu item, with its own price, availability and stock fields.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuVariantDto
{
    public int AvailableStock { get; set; }
    public bool IsAvailable { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    /// <summary>
    /// Nullable, so a variant row can carry no stored variant id.
    /// </summary>
    public int? ProductVariantId { get; set; }
    public bool TrackStock { get; set; }
}
