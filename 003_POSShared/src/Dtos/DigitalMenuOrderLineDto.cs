/*
 * One requested line of a digital menu order: a product, an optional variant, a quantity and a
 * note.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuOrderLineDto
{
    public string Note { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
}
