/*
 * One page of operating expenses with its paging numbers and a summary that starts as an empty
 * OperatingExpenseSummaryDto.
 */
namespace POS.Shared.Dtos;

public class OperatingExpenseListResultDto
{
    public List<OperatingExpenseDto> Expenses { get; set; } = new();
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public OperatingExpenseSummaryDto Summary { get; set; } = new();
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}
