/*
 * Result of the valuation report. It holds per-category totals, detail rows, and the overall item
 * count, quantity, cost, retail value and potential margin.
 */
namespace POS.Shared.Dtos;

public class InventoryValuationDto
{
    public List<InventoryValuationCategoryDto> Categories { get; set; } = new();
    public List<InventoryValuationRowDto> Rows { get; set; } = new();
    public decimal TotalCostValue { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalPotentialMargin { get; set; }
    public int TotalQuantity { get; set; }
    public decimal TotalRetailValue { get; set; }
}
