/*
 * Input for a stock change at an outlet. It names a product and an optional variant, a quantity
 * and a reason text, plus enum values for movement type and reference type.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class InventoryAdjustmentDto
{
    public StockMovementType MovementType { get; set; }
    public int OutletId { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    public ReferenceType ReferenceType { get; set; }
}
