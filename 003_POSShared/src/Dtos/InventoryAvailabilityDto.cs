/*
 * Pairs an active flag with one product and an optional variant.
 */
namespace POS.Shared.Dtos;

public class InventoryAvailabilityDto
{
    public bool IsActive { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
}
