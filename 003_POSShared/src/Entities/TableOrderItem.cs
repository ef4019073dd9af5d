/*
 * One line of a table order: a product, an optional variant, quantity, unit price and a note.
 */
namespace POS.Shared.Entities;

public class TableOrderItem
{
    public int Id { get; set; }
    public string Note { get; set; } = string.Empty;
    public Product? Product { get; set; }
    public int ProductId { get; set; }
    public ProductVariant? ProductVariant { get; set; }
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
