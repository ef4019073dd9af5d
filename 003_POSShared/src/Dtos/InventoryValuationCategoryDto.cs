/*
 * Valuation totals for one category: item count, quantity, cost value, retail value and potential
 * margin.
 */
namespace POS.Shared.Dtos;

public class InventoryValuationCategoryDto
{
    public string CategoryName { get; set; } = string.Empty;
    public decimal CostValue { get; set; }
    public int ItemCount { get; set; }
    public decimal PotentialMargin { get; set; }
    public int Quantity { get; set; }
    public decimal RetailValue { get; set; }
}
