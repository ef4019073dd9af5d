/*
 * Totals for one expense category: record count, amount, tax and total amount.
 */
namespace POS.Shared.Dtos;

public class OperatingExpenseCategorySummaryDto
{
    public decimal Amount { get; set; }
    public string Category { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
}
