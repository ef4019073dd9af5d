/*
 * Builds the dashboard summary in memory. It loads every product, category, customer and invoice
 * the repositories return, plus up to 5000 operating expenses from the start of the current month.
 * From these it derives counts, today's and month-to-date sales and expenses, net figures, a short
 * low-stock list and recent sales. All dates are compared against the UTC calendar day.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Application.Services;

public class DashboardService : IDashboardService
{
    private readonly IProductRepository _productRepository;
    private readonly ICategoryRepository _categoryRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IInvoiceRepository _invoiceRepository;
    private readonly IOperatingExpenseRepository _operatingExpenseRepository;

    public DashboardService(
        IProductRepository productRepository,
        ICategoryRepository categoryRepository,
        ICustomerRepository customerRepository,
        IInvoiceRepository invoiceRepository,
        IOperatingExpenseRepository operatingExpenseRepository)
    {
        _productRepository = productRepository;
        _categoryRepository = categoryRepository;
        _customerRepository = customerRepository;
        _invoiceRepository = invoiceRepository;
        _operatingExpenseRepository = operatingExpenseRepository;
    }

    public async Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        var categories = await _categoryRepository.GetAllAsync(cancellationToken: cancellationToken);
        var customers = await _customerRepository.GetAllAsync(cancellationToken);
        var invoices = await _invoiceRepository.GetAllAsync(cancellationToken);

        // monthStart is the first day of the current UTC month. Both it and today are midnight
        // values, so the date comparisons below ignore time of day.
        var today = DateTime.UtcNow.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Expense totals cover at most the 5000 rows this filter returns.
        var operatingExpenses = await _operatingExpenseRepository.GetAsync(new OperatingExpenseFilterDto
        {
            FromDate = monthStart,
            ToDate = today,
            Take = 5000
        }, cancellationToken);

        // Today's expenses are a subset of the month's list, so both totals come from one query.
        var todayOperatingExpenses = operatingExpenses
            .Where(expense => expense.ExpenseDate.Date == today)
            .Sum(expense => expense.Amount);
        var monthlyOperatingExpenses = operatingExpenses.Sum(expense => expense.Amount);
        // A sales return lowers the sales it falls in, as in the shift and sales reports.
        var todaySales = invoices.Where(x => x.InvoiceDate.Date == today).Sum(x => (x.IsSalesReturn ? -1m : 1m) * x.GrandTotal);
        // Month-to-date includes every invoice dated on or after monthStart, with returns
        // subtracted as above.
        var monthlySales = invoices.Where(x => x.InvoiceDate.Date >= monthStart).Sum(x => (x.IsSalesReturn ? -1m : 1m) * x.GrandTotal);

        // Net figures subtract expenses from signed sales: 1000 of sales with a 200 return gives
        // 800, and less 300 of expenses that leaves 500. TodayInvoiceCount counts returns as
        // invoices too. LowStockProducts counts every tracked product at or below its reorder
        // level, while LowStockItems lists only the five with the lowest stock. RecentSales takes
        // the 25 newest invoices from any date.
        return new DashboardSummaryDto
        {
            TotalProducts = products.Count,
            TotalCategories = categories.Count,
            TotalCustomers = customers.Count,
            LowStockProducts = products.Count(x => x.TrackStock && x.StockQuantity <= x.ReorderLevel),
            TodayInvoiceCount = invoices.Count(x => x.InvoiceDate.Date == today),
            TodaySalesAmount = todaySales,
            MonthlySalesAmount = monthlySales,
            TodayOperatingExpenses = todayOperatingExpenses,
            MonthlyOperatingExpenses = monthlyOperatingExpenses,
            TodayNetAfterExpenses = todaySales - todayOperatingExpenses,
            MonthlyNetAfterExpenses = monthlySales - monthlyOperatingExpenses,
            LowStockItems = products
                .Where(x => x.TrackStock && x.StockQuantity <= x.ReorderLevel)
                .OrderBy(x => x.StockQuantity)
                .Take(5)
                .Select(product => new InventoryProductDto
                {
                    ProductId = product.Id,
                    ProductName = product.Name,
                    Barcode = product.Barcode,
                    CategoryName = product.Category?.Name ?? string.Empty,
                    StockQuantity = product.StockQuantity,
                    ReorderLevel = product.ReorderLevel,
                    TrackStock = product.TrackStock,
                    IsLowStock = true
                })
                .ToList(),
            RecentSales = invoices
                .OrderByDescending(x => x.InvoiceDate)
                .Take(25)
                .Select(x => x.ToListDto())
                .ToList()
        };
    }
}
