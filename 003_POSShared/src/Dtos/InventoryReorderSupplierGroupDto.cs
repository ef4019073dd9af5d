/*
 * Totals for one supplier group of the reorder report; SupplierId is nullable, so a group can
 * carry a null id.
 */
namespace POS.Shared.Dtos;

public class InventoryReorderSupplierGroupDto
{
    public decimal EstimatedPurchaseCost { get; set; }
    public int ItemCount { get; set; }
    public int SuggestedOrderQuantity { get; set; }
    public int? SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public int UrgentItems { get; set; }
}
