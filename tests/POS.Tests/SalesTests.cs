/*
 * Drives the invoice and dashboard services against a seeded one-outlet shop for tenant 1, and
 * checks the money, stock, numbering and error messages they produce. The constructor builds a
 * fresh fixture for each test, with an owner and two products, Tea and Cake. Every expected figure
 * below is worked out from their prices, tax rates, costs and stock. Bill runs CreateAsync as the
 * owner unless another user is given, and fills in the test outlet when a request leaves OutletId
 * at 0. Tests that bill open a shift first, because billing without one is refused.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// The dashboard summary, billing sales and returns, and the sales and profit reports.
/// </summary>
public sealed class SalesTests : IDisposable
{
    /// <summary>
    /// The fixture is built from this object through NewShop. The HSN test sets RequireHsn on it
    /// after the shop exists, and billing then enforces that rule.
    /// </summary>
    private readonly ShopSql _sql = new();
    private readonly PosFixture _shop;
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;
    private readonly Product _tea;
    private readonly Product _cake;

    public SalesTests()
    {
        _shop = NewShop(_sql);
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
        var category = _shop.AddCategory(_outlet, "Cafe");
        // Tea: price 100, stock 10, 5% tax, cost 60. No reorder level is given, and the dashboard
        // does not count Tea as low on stock.
        _tea = _shop.AddProduct(category, "Tea", 100, 10, taxRate: 5, cost: 60);
        // Cake: price 250, stock 5, 18% tax, cost 150. Stock equal to its reorder level of 5 makes
        // it the one low-stock item on the dashboard, and six cakes is one more than can be sold.
        _cake = _shop.AddProduct(category, "Cake", 250, 5, taxRate: 18, cost: 150, reorderLevel: 5);
    }

    public void Dispose() => _shop.Dispose();

    private Task<InvoiceDetailDto> Bill(CreateInvoiceDto request, AuthUserDto? user = null)
    {
        // A zero OutletId means no outlet was picked, so the test outlet is used. A caller from
        // another tenant therefore still bills against tenant 1's outlet, which is how the
        // outlet-ownership refusal is reached.
        request.OutletId = request.OutletId == 0 ? _outlet.Id : request.OutletId;
        return _shop.As<IInvoiceService, InvoiceDetailDto>(user ?? _owner, service => service.CreateAsync(request));
    }

    private static InvoiceItemDto Line(Product product, int quantity) => new() { ProductId = product.Id, Quantity = quantity };

    /// <summary>2 Tea and 1 Cake less a bill discount of 50: 448.89 in cash.</summary>
    private Task<InvoiceDetailDto> BillTeaAndCake() => Bill(new() { Discount = 50, Items = [Line(_tea, 2), Line(_cake, 1)] });

    [Fact]
    public async Task Dashboard_summary_counts_the_tenant_catalogue_and_todays_and_this_months_figures()
    {
        // Invoices are placed some hours after UTC midnight so they fall on today's date. Forty
        // days back is always before the start of the current month.
        var today = DateTime.UtcNow.Date;
        _shop.AddInvoice(_outlet, today.AddHours(1), 100);
        _shop.AddInvoice(_outlet, today.AddHours(2), 50);
        // A return counts as a third invoice today but subtracts its 20, so 100 + 50 − 20 = 130
        // for both today and the month.
        _shop.AddInvoice(_outlet, today.AddHours(3), 20, isReturn: true);
        _shop.AddInvoice(_outlet, today.AddDays(-40), 700);
        _shop.Add(new Customer { ClientTenantId = 1, Name = "Arun", IsActive = true });
        // Today's expense of 30 counts for both the day and the month, while the 999 from forty
        // days ago counts for neither.
        _shop.Add(new OperatingExpense { ClientTenantId = 1, OutletId = _outlet.Id, Amount = 30, ExpenseDate = today });
        _shop.Add(new OperatingExpense { ClientTenantId = 1, OutletId = _outlet.Id, Amount = 999, ExpenseDate = today.AddDays(-40) });
        // A second tenant's outlet, product and 1000 invoice must not change tenant 1's catalogue
        // counts or sales.
        var other = _shop.AddOutlet(2);
        _shop.AddProduct(_shop.AddCategory(other), "Coffee", 90, 0);
        _shop.AddInvoice(other, today, 1000);

        var summary = await _shop.As<IDashboardService, DashboardSummaryDto>(_owner, service => service.GetSummaryAsync());

        // Two products, one category and one customer, all belonging to tenant 1.
        Assert.Equal((2, 1, 1), (summary.TotalProducts, summary.TotalCategories, summary.TotalCustomers));
        Assert.Equal(1, summary.LowStockProducts);
        Assert.Equal("Cake", Assert.Single(summary.LowStockItems).ProductName);
        Assert.Equal((3, 130m, 130m), (summary.TodayInvoiceCount, summary.TodaySalesAmount, summary.MonthlySalesAmount));
        // Net after expenses is today's sales less today's expenses: 130 − 30 = 100.
        Assert.Equal((30m, 30m, 100m), (summary.TodayOperatingExpenses, summary.MonthlyOperatingExpenses, summary.TodayNetAfterExpenses));
        // Recent sales come newest first: the +3h return of 20, then the +2h and +1h sales, then
        // the 700 from forty days ago. The other tenant's 1000 is absent.
        Assert.Equal([20m, 50m, 100m, 700m], summary.RecentSales.Select(sale => sale.GrandTotal));
    }

    [Fact]
    public async Task A_sale_is_priced_taxed_numbered_paid_and_takes_its_stock()
    {
        var shift = await _shop.OpenShift(_owner, _outlet.Id);

        var sale = await BillTeaAndCake();

        // 450 is 2 × 100 + 250. The discount of 50 is shared by line value, so Tea's 200 carries
        // 22.22 and Cake's 250 carries 27.78. Tax is taken on what remains, and 450 − 50 + 48.89 =
        // 448.89.
        Assert.Equal((450m, 50m, 48.89m, 448.89m), (sale.SubTotal, sale.Discount, sale.Tax, sale.GrandTotal));
        // Tea: 177.78 × 5% = 8.89. Cake: 222.22 × 18% = 40.00.
        Assert.Equal([8.89m, 40m], sale.Items.Select(item => item.TaxAmount));
        // The outlet's first invoice gets sequence 1, padded to four digits.
        Assert.Equal($"INV-{_outlet.Id}-0001", sale.InvoiceNumber);
        // With no payments given, the whole total is recorded as one cash payment and the bill
        // counts as paid.
        Assert.Equal((PaymentMethod.Cash, 448.89m), (Assert.Single(sale.Payments).Method, sale.Payments[0].Amount));
        Assert.Equal(PaymentStatus.Paid, sale.PaymentStatus);
        // Stock falls by the quantities sold: Tea 10 − 2, Cake 5 − 1.
        Assert.Equal((8, 4), _shop.Read(db => (db.Products.Find(_tea.Id)!.StockQuantity, db.Products.Find(_cake.Id)!.StockQuantity)));
        var movements = _shop.Read(db => db.StockMovements.OrderBy(movement => movement.ProductId).ToList());
        // Each stock movement points back at the invoice id and names the invoice number in its
        // reason.
        Assert.All(movements, movement => Assert.Equal((StockMovementType.SaleOut, sale.Id, $"Invoice {sale.InvoiceNumber}"),
            (movement.MovementType, movement.ReferenceId!.Value, movement.Reason)));
        Assert.Equal([2, 1], movements.Select(movement => movement.Quantity));

        var all = await _shop.As<IInvoiceService, List<InvoiceListDto>>(_owner, service => service.GetAllAsync());
        Assert.Equal(sale.InvoiceNumber, Assert.Single(all).InvoiceNumber);
        var inShift = await _shop.As<IInvoiceService, List<InvoiceListDto>>(_owner, service => service.GetByShiftAsync(shift.Id));
        Assert.Equal(sale.Id, Assert.Single(inShift).Id);
        var byId = await _shop.As<IInvoiceService, InvoiceDetailDto?>(_owner, service => service.GetByIdAsync(sale.Id));
        // Items come back in the order they were billed.
        Assert.Equal(["Tea", "Cake"], byId!.Items.Select(item => item.ProductName));

        // A line with quantity zero counts as no item, so the bill is refused.
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_tea, 0)] }), "Add at least one item before billing.");
    }

    [Fact]
    public async Task A_return_takes_back_its_share_of_the_sale_refunds_it_and_restocks()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        var sale = await BillTeaAndCake();

        // One Tea is returned against the sale, and the return carries the same proportional share
        // of the bill discount.
        var refund = await Bill(new() { IsSalesReturn = true, OriginalInvoiceId = sale.Id, Items = [Line(_tea, 1)] });

        // Discount 100 × 50 / 450 = 11.11, tax (100 − 11.11) × 5% = 4.44, and total 100 − 11.11 +
        // 4.44 = 93.33.
        Assert.Equal((100m, 11.11m, 4.44m, 93.33m), (refund.SubTotal, refund.Discount, refund.Tax, refund.GrandTotal));
        Assert.Equal((93.33m, "Refunded", sale.InvoiceNumber), (refund.RefundAmount, refund.RefundStatus, refund.OriginalInvoiceNumber));
        // Tea stock goes back up from 8 to 9.
        Assert.Equal(9, _shop.Read(db => db.Products.Find(_tea.Id)!.StockQuantity));
        Assert.Equal(ReferenceType.SalesReturn, _shop.Read(db => db.StockMovements.Single(movement => movement.ReferenceId == refund.Id).ReferenceType));

        // Two Tea were sold and one is already returned, so asking for two more is refused and the
        // message names the one left.
        await Fails<BusinessRuleException>(() => Bill(new() { IsSalesReturn = true, OriginalInvoiceId = sale.Id, Items = [Line(_tea, 2)] }),
            "Only 1 of Tea can still be returned.");
        var juice = _shop.AddProduct(_shop.AddCategory(_outlet, "Juices"), "Juice", 60, 3);
        await Fails<BusinessRuleException>(() => Bill(new() { IsSalesReturn = true, OriginalInvoiceId = sale.Id, Items = [Line(juice, 1)] }),
            $"Juice was not sold on invoice {sale.InvoiceNumber}.");
        // A return cannot serve as the original of another return; it is reported as not found.
        await Fails<BusinessRuleException>(() => Bill(new() { IsSalesReturn = true, OriginalInvoiceId = refund.Id, Items = [Line(_tea, 1)] }),
            "Original invoice was not found for this outlet.");
    }

    [Fact]
    public async Task Credit_needs_a_customer_within_policy_and_is_settled_by_collected_payments()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        // Arun has the phone number that credit billing needs and the GSTIN that makes the bill
        // B2B. Bina has neither.
        var customer = _shop.Add(new Customer { ClientTenantId = 1, Name = "Arun", PhoneNumber = "98450", Gstin = "32ABCDE1234F1Z5", PlaceOfSupply = "Kerala" });
        var noPhone = _shop.Add(new Customer { ClientTenantId = 1, Name = "Bina" });
        // The cap on credit per bill is read from this setting key.
        _shop.Add(new AppSetting { Key = "CreditPolicy.MaxAmount", Value = "250" });
        // One Cake bills at 250 + 18% = 295, and Split pays whatever is not on credit in cash.
        List<PaymentDto> Split(decimal credit) => [new() { Method = PaymentMethod.Cash, Amount = 295 - credit }, new() { Method = PaymentMethod.Credit, Amount = credit }];

        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_cake, 1)], Payments = Split(200) }), "Select a customer before billing on credit.");
        await Fails<BusinessRuleException>(() => Bill(new() { CustomerId = noPhone.Id, Items = [Line(_cake, 1)], Payments = Split(200) }),
            "Add the customer's mobile number before billing on credit.");
        await Fails<BusinessRuleException>(() => Bill(new() { CustomerId = customer.Id, Items = [Line(_cake, 1)], Payments = Split(260) }),
            "Credit on one bill cannot exceed 250.00.");
        // 290 in cash against 295 is refused outright rather than treated as a partial payment.
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_cake, 1)], Payments = [new() { Method = PaymentMethod.Cash, Amount = 290 }] }),
            "Payments must add up to the bill total of 295.00.");

        var sale = await Bill(new() { CustomerId = customer.Id, Items = [Line(_cake, 1)], Payments = Split(200) });
        // 200 on credit leaves the bill partly paid. The customer's GSTIN makes it B2B, and the
        // Kerala place of supply is judged inter-state for this outlet.
        Assert.Equal((PaymentStatus.PartiallyPaid, "B2B", "Inter-State"), (sale.PaymentStatus, sale.GstDocumentType, sale.GstSupplyType));

        Task<InvoiceDetailDto> Collect(decimal amount, PaymentMethod method)
            => _shop.As<IInvoiceService, InvoiceDetailDto>(_owner, service => service.CollectPaymentAsync(sale.Id, new() { Amount = amount, Method = method }));
        // A collection cannot exceed the 200 still owed on credit.
        await Fails<BusinessRuleException>(() => Collect(250, PaymentMethod.Upi), $"Only 200.00 is outstanding on invoice {sale.InvoiceNumber}.");
        // Only cash, card or UPI can settle credit, so collecting by credit is refused.
        await Fails<BusinessRuleException>(() => Collect(50, PaymentMethod.Credit), "Choose cash, card or UPI to collect a credit payment.");
        var partly = await Collect(120, PaymentMethod.Upi);
        Assert.Equal(PaymentStatus.PartiallyPaid, partly.PaymentStatus);
        var settled = await Collect(80, PaymentMethod.Card);
        Assert.Equal(PaymentStatus.Paid, settled.PaymentStatus);
        // Each collection is added as its own payment row. The credit row drops to 0 once 120 + 80
        // has paid it off.
        Assert.Equal([(PaymentMethod.Cash, 95m), (PaymentMethod.Credit, 0m), (PaymentMethod.Upi, 120m), (PaymentMethod.Card, 80m)],
            settled.Payments.Select(payment => (payment.Method, payment.Amount)));
    }

    [Fact]
    public async Task A_sale_short_of_stock_saves_nothing()
    {
        await _shop.OpenShift(_owner, _outlet.Id);

        // Tea is listed first, and Cake's quantity of six exceeds its stock of five.
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_tea, 1), Line(_cake, 6)] }), "Cake does not have enough stock.");

        // Nothing from the failed bill persists: no invoice, no stock movement, and Tea's earlier
        // line did not take stock.
        Assert.Equal((0, 0, 10), _shop.Read(db => (db.Invoices.Count(), db.StockMovements.Count(), db.Products.Find(_tea.Id)!.StockQuantity)));
    }

    [Fact]
    public async Task Billing_needs_the_callers_outlet_an_open_shift_and_hsn_when_the_client_requires_it()
    {
        // An owner of tenant 2, who opens a shift at tenant 2's own outlet.
        var other = Owner(2, _shop.AddOutlet(2).Id);
        await _shop.OpenShift(other, other.OutletIds[0]);
        // Bill fills in tenant 1's outlet, which tenant 2 does not own.
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_tea, 1)] }, other), "Selected outlet does not belong to your client account.");
        // The tenant 1 owner has no shift open yet, so billing is refused.
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(_tea, 1)] }), "Open your shift for this outlet before billing.");

        await _shop.OpenShift(_owner, _outlet.Id);
        var sale = await Bill(new() { Items = [Line(_tea, 1)] });
        // Another tenant's owner gets no result for the invoice rather than a refusal.
        Assert.Null(await _shop.As<IInvoiceService, InvoiceDetailDto?>(other, service => service.GetByIdAsync(sale.Id)));

        // The rule is switched on only after the Tea sale. Loose Tea is then added without an HSN
        // code.
        _sql.RequireHsn = true;
        var loose = _shop.Add(new Product { ClientTenantId = 1, CategoryId = _tea.CategoryId, Name = "Loose Tea", Barcode = "LT", SellingPrice = 40, IsActive = true });
        await Fails<BusinessRuleException>(() => Bill(new() { Items = [Line(loose, 1)] }), "Loose Tea needs an HSN code before it can be billed.");
    }

    [Fact]
    public async Task A_coupon_discounts_the_bill_before_tax_and_counts_its_use()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        var coupon = _shop.Add(new DiscountCoupon
        {
            ClientTenantId = 1, Code = "SAVE10", Name = "Ten off", DiscountType = "Percent", Value = 10, IsActive = true,
            StartsAt = DateTime.UtcNow.AddDays(-1), ProductId = _tea.Id
        });

        // The code is given in lower case and still matches SAVE10.
        var sale = await Bill(new() { CouponCode = "save10", Items = [Line(_tea, 2)] });

        // 10% of the 200 Tea line is 20 off. Tax is 5% of 180 = 9, so 200 − 20 + 9 = 189, and the
        // coupon's stored code is echoed back.
        Assert.Equal((20m, 9m, 189m, "SAVE10"), (sale.Discount, sale.Tax, sale.GrandTotal, sale.CouponCode));
        // The successful bill raises the coupon's redemption count to 1.
        Assert.Equal(1, _shop.Read(db => db.DiscountCoupons.Find(coupon.Id)!.RedeemedCount));
        // The coupon is limited to Tea, so a Cake-only bill does not qualify.
        await Fails<BusinessRuleException>(() => Bill(new() { CouponCode = "SAVE10", Items = [Line(_cake, 1)] }), "This coupon does not apply to the bill.");
    }

    [Fact]
    public async Task Sales_and_profit_reports_net_returns_and_costs_out_of_the_period()
    {
        // Tea is given a 10% sales commission, written straight to the database before billing.
        _shop.Read(db =>
        {
            db.Products.Find(_tea.Id)!.SalesCommissionPercent = 10;
            return db.SaveChanges();
        });
        await _shop.OpenShift(_owner, _outlet.Id);
        var sale = await BillTeaAndCake();
        // One Tea is returned for 93.33 inside the report period.
        await Bill(new() { IsSalesReturn = true, OriginalInvoiceId = sale.Id, Items = [Line(_tea, 1)] });
        // An expense of 100 inside the period.
        _shop.Add(new OperatingExpense { ClientTenantId = 1, OutletId = _outlet.Id, Amount = 100, ExpenseDate = DateTime.UtcNow });
        var period = new SalesReportRequestDto { OutletId = _outlet.Id, FromDate = DateTime.UtcNow.AddDays(-1), ToDate = DateTime.UtcNow };

        var sales = await _shop.As<IInvoiceService, SalesReportDto>(_owner, service => service.GetSalesReportAsync(period));
        var profit = await _shop.As<IInvoiceService, ProfitLossReportDto>(_owner, service => service.GetProfitLossReportAsync(period));

        // The sale and the return count separately, and both fall in one shift.
        Assert.Equal((1, 1, 1), (sales.InvoiceCount, sales.ReturnCount, sales.ShiftCount));
        // Gross sales and discount come from the sale alone. Tax is net of the return: 48.89 −
        // 4.44 = 44.45.
        Assert.Equal((450m, 50m, 44.45m, 93.33m), (sales.GrossSales, sales.Discount, sales.Tax, sales.ReturnAmount));
        // Net sales are 448.89 − 93.33 = 355.56, all of it cash.
        Assert.Equal((355.56m, 355.56m, 0m), (sales.NetSales, sales.CashSales, sales.CardSales));
        // Revenue leaves out tax: 355.56 − 44.45 = 311.11. Cost is 2 × 60 + 150 − 60 for the
        // returned Tea = 210, leaving a gross profit of 101.11.
        Assert.Equal((311.11m, 210m, 101.11m), (profit.Revenue, profit.CostOfGoodsSold, profit.GrossProfit));
        // Commission is 10% of Tea's net discounted value, 177.78 − 88.89 = 88.89, which gives
        // 8.89. Net profit is 101.11 − 8.89 − 100 = −7.78.
        Assert.Equal((8.89m, 100m, -7.78m), (profit.SalesCommission, profit.OperatingExpenses, profit.NetProfit));

        // A period whose end comes before its start is refused.
        await Fails<BusinessRuleException>(
            () => _shop.As<IInvoiceService, SalesReportDto>(_owner, service => service.GetSalesReportAsync(new() { OutletId = _outlet.Id, FromDate = DateTime.UtcNow, ToDate = DateTime.UtcNow.AddDays(-1) })),
            "The report end date must be on or after its start date.");
    }
}
