/*
 * Holds a profit and loss summary for one outlet and date range as decimal fields.
 */
namespace POS.Shared.Dtos;

public class ProfitLossReportDto
{
    public decimal CostOfGoodsSold { get; set; }
    public DateTime FromDate { get; set; }
    /// <summary>
    /// GrossProfit and NetProfit are stored values, and nothing in this type derives them from the
    /// other fields.
    /// </summary>
    public decimal GrossProfit { get; set; }
    public decimal NetProfit { get; set; }
    public decimal OperatingExpenses { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal SalesCommission { get; set; }
    public DateTime ToDate { get; set; }
}
