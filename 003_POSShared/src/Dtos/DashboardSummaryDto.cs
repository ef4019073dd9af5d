/*
 * Holds the figures for one dashboard view. It has counts, today and monthly money totals as
 * decimals, low-stock rows as InventoryProductDto and recent sales as InvoiceListDto.
 */
namespace POS.Shared.Dtos;

public class DashboardSummaryDto
{
    /// <summary>
    /// Starts as an empty list, so it can be enumerated without a null check.
    /// </summary>
    public List<InventoryProductDto> LowStockItems { get; set; } = new();
    public int LowStockProducts { get; set; }
    public decimal MonthlyNetAfterExpenses { get; set; }
    public decimal MonthlyOperatingExpenses { get; set; }
    public decimal MonthlySalesAmount { get; set; }
    public List<InvoiceListDto> RecentSales { get; set; } = new();
    public int TodayInvoiceCount { get; set; }
    public decimal TodayNetAfterExpenses { get; set; }
    public decimal TodayOperatingExpenses { get; set; }
    public decimal TodaySalesAmount { get; set; }
    public int TotalCategories { get; set; }
    public int TotalCustomers { get; set; }
    public int TotalProducts { get; set; }
}
