/*
 * Asks for a sales report for one outlet between two dates.
 */
namespace POS.Shared.Dtos;

public class SalesReportRequestDto
{
    public DateTime FromDate { get; set; }
    public int OutletId { get; set; }
    public DateTime ToDate { get; set; }
}
