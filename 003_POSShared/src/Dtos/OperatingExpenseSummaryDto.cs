/*
 * Overall expense totals with count, amount, tax and total, plus a per-category breakdown list.
 */
namespace POS.Shared.Dtos;

public class OperatingExpenseSummaryDto
{
    public decimal Amount { get; set; }
    public List<OperatingExpenseCategorySummaryDto> Categories { get; set; } = new();
    public int Count { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
}
