/*
 * A quantity for one outlet and product, optionally a variant, keyed by a long Id.
 */
namespace POS.Shared.Entities;

public class InventoryBalance
{
    public long Id { get; set; }
    public int OutletId { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
}
