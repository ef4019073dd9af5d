/*
 * Criteria for listing operating expenses: an optional date range, category, outlet and search
 * text, plus page number, page size and a take count.
 */
namespace POS.Shared.Dtos;

public class OperatingExpenseFilterDto
{
    public DateTime? FromDate { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public int Take { get; set; }
    public DateTime? ToDate { get; set; }
    public string? Category { get; set; }
    public int? OutletId { get; set; }
    public string? Search { get; set; }
}
