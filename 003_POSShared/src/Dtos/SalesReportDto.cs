/*
 * Holds a sales summary for one outlet and date range. It has gross, net, discount, tax and return
 * amounts, sales split by cash, card, UPI and credit, and invoice, return and shift counts.
 */
namespace POS.Shared.Dtos;

public class SalesReportDto
{
    public decimal CardSales { get; set; }
    public decimal CashSales { get; set; }
    /// <summary>
    /// CashVariance is a value of its own beside the totals, and no field here is computed from the
    /// others.
    /// </summary>
    public decimal CashVariance { get; set; }
    public decimal CreditSales { get; set; }
    public decimal Discount { get; set; }
    public DateTime FromDate { get; set; }
    public decimal GrossSales { get; set; }
    public int InvoiceCount { get; set; }
    public decimal NetSales { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public decimal ReturnAmount { get; set; }
    public int ReturnCount { get; set; }
    public int ShiftCount { get; set; }
    public decimal Tax { get; set; }
    public DateTime ToDate { get; set; }
    public decimal UpiSales { get; set; }
}
