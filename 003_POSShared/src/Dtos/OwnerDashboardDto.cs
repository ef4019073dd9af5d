/*
 * Holds dashboard totals split into dine-in, take-away and delivery, each as an order count and a
 * decimal sales amount, plus a Trend list of OwnerDashboardTrendDto points that starts empty.
 */
namespace POS.Shared.Dtos;

public class OwnerDashboardDto
{
    public int ActiveOutlets { get; set; }
    public int ActiveTables { get; set; }
    public int DeliveryOrders { get; set; }
    public decimal DeliverySales { get; set; }
    public int DineInOrders { get; set; }
    public decimal DineInSales { get; set; }
    public decimal Discounts { get; set; }
    public int RunningTables { get; set; }
    public int TakeAwayOrders { get; set; }
    public decimal TakeAwaySales { get; set; }
    public decimal Taxes { get; set; }
    /// <summary>
    /// Nothing here ties TotalOrders or TotalSales to the per-mode values; each is set on its own.
    /// </summary>
    public int TotalOrders { get; set; }
    public decimal TotalSales { get; set; }
    public List<OwnerDashboardTrendDto> Trend { get; set; } = new();
}
