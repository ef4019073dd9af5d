/*
 * Result of the reorder suggestions. It holds detail rows, totals per supplier as
 * InventoryReorderSupplierGroupDto, and the overall item count, urgent count, quantity and
 * estimated cost.
 */
namespace POS.Shared.Dtos;

public class InventoryReorderReportDto
{
    public decimal EstimatedPurchaseCost { get; set; }
    public List<InventoryReorderRowDto> Rows { get; set; } = new();
    public int SuggestedOrderQuantity { get; set; }
    public List<InventoryReorderSupplierGroupDto> SupplierGroups { get; set; } = new();
    public int TotalSuggestedItems { get; set; }
    public int UrgentItems { get; set; }
}
