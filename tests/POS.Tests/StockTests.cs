/*
 * Tests the inventory service on one tenant's outlet, seeded with Rice (stock 2, cost 10, price
 * 15, reorder 5), Salt (stock 20, cost 4, price 6, created 100 days ago), Bag (untracked) and
 * Shirt with variants S (stock 3) and M (stock 0), both at cost 100, price 150, reorder 2. Each
 * test builds and disposes its own shop, so rows and series never carry over between tests.
 * Movement writes back-dated ledger rows directly, while Adjust goes through the service, as the
 * owner by default. The expected figures in the assertions are traced from these seeds.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// The inventory reports, and stock adjustments, tax mapping and availability.
/// </summary>
public sealed class StockTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test starts from the constructor's seed in a
    /// new shop.
    /// </summary>
    private readonly PosFixture _shop = NewShop();
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;
    private readonly Product _rice;
    private readonly Product _salt;
    private readonly Product _bag;
    private readonly Product _shirt;

    public StockTests()
    {
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
        var pantry = _shop.AddCategory(_outlet, "Pantry");
        _rice = _shop.AddProduct(pantry, "Rice", 15, 2, cost: 10, reorderLevel: 5);
        // Added directly: created 100 days ago, with no HSN or GST type set.
        _salt = _shop.Add(new Product
        {
            ClientTenantId = 1, CategoryId = pantry.Id, Name = "Salt", Barcode = "SALT", SellingPrice = 6, PurchasePrice = 4,
            TrackStock = true, StockQuantity = 20, ReorderLevel = 5, IsActive = true, CreatedAt = DateTime.UtcNow.AddDays(-100)
        });
        // Untracked with stock 0. It appears in the overview list but not in the tracked totals.
        _bag = _shop.AddProduct(pantry, "Bag", 5, 0, trackStock: false);
        // Shirt itself holds no stock. Its variants are listed separately as "Shirt - S" and
        // "Shirt - M".
        _shirt = _shop.Add(new Product
        {
            ClientTenantId = 1, CategoryId = _shop.AddCategory(_outlet, "Apparel").Id, Name = "Shirt", SellingPrice = 150, IsActive = true,
            CreatedAt = DateTime.UtcNow,
            Variants =
            [
                new() { ClientTenantId = 1, Name = "S", Barcode = "SH-S", TrackStock = true, StockQuantity = 3, ReorderLevel = 2, PurchasePrice = 100, SellingPrice = 150, IsActive = true },
                new() { ClientTenantId = 1, Name = "M", Barcode = "SH-M", TrackStock = true, StockQuantity = 0, ReorderLevel = 2, PurchasePrice = 100, SellingPrice = 150, IsActive = true }
            ]
        });
    }

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// daysAgo moves CreatedAt back from now, so 2.5 gives a time 60 hours ago. ReferenceType
    /// defaults to Grn.
    /// </summary>
    private StockMovement Movement(Product product, StockMovementType type, int quantity, double daysAgo, ReferenceType reference = ReferenceType.Grn)
        => _shop.Add(new StockMovement
        {
            ClientTenantId = 1, OutletId = _outlet.Id, ProductId = product.Id, MovementType = type, Quantity = quantity,
            ReferenceType = reference, Reason = $"{type} {quantity}", CreatedAt = DateTime.UtcNow.AddDays(-daysAgo)
        });

    private Task Adjust(InventoryAdjustmentDto request, AuthUserDto? user = null)
    {
        // OutletId is always set to this test's outlet, even for a caller from another tenant.
        request.OutletId = _outlet.Id;
        // Only an exact empty string becomes "Stock count". Whitespace such as " " passes through,
        // so the service's own reason check can run.
        request.Reason = request.Reason == string.Empty ? "Stock count" : request.Reason;
        return _shop.As<IInventoryService>(user ?? _owner, service => service.AdjustStockAsync(request));
    }

    [Fact]
    public async Task Overview_valuation_and_audit_read_the_tenants_stock()
    {
        // One sale gives the recent-movement list a single entry. The tenant-2 audit row below
        // must not show up in tenant 1's audit.
        Movement(_rice, StockMovementType.SaleOut, 3, 5, ReferenceType.CustomerInvoice);
        _shop.Add(new InventoryAuditLog { ClientTenantId = 1, ProductId = _rice.Id, Action = "GST mapping", CreatedAt = DateTime.UtcNow });
        _shop.Add(new InventoryAuditLog { ClientTenantId = 2, ProductId = _salt.Id, Action = "Availability", CreatedAt = DateTime.UtcNow });
        var supplier = _shop.Add(new Supplier { ClientTenantId = 1, Name = "Agro", IsActive = true });
        // Two Salt batches on one receipt: one expired 30 days ago and one expiring in 90 days.
        _shop.Add(new GoodsReceiptNote
        {
            ClientTenantId = 1, OutletId = _outlet.Id, SupplierId = supplier.Id, GrnNumber = "GRN-000001", Status = "Completed", GrnDate = DateTime.UtcNow.Date,
            Lines =
            [
                new() { ProductId = _salt.Id, QuantityReceived = 5, ExpiryDate = DateTime.UtcNow.AddDays(-30) },
                new() { ProductId = _salt.Id, QuantityReceived = 5, ExpiryDate = DateTime.UtcNow.AddDays(90) }
            ]
        });

        var overview = await _shop.As<IInventoryService, InventoryOverviewDto>(_owner, service => service.GetOverviewAsync());
        // Order() makes the check independent of the service's sort.
        Assert.Equal(["Bag", "Rice", "Salt", "Shirt - M", "Shirt - S"], overview.Products.Select(item => item.DisplayName).Order());
        // Tracked: Rice, Salt, Shirt - S and Shirt - M, giving 4. Low: Rice (2 < 5) and Shirt - M
        // (0 < 2), giving 2. Shirt - S (3 against 2) and Salt (20) are not low.
        Assert.Equal((4, 2), (overview.TotalTrackedProducts, overview.LowStockCount));
        Assert.Equal("SaleOut 3", Assert.Single(overview.RecentMovements).Reason);
        // A fresh batch received after an expired one leaves the item unexpired.
        Assert.False(overview.Products.Single(item => item.DisplayName == "Salt").IsExpired);

        var valuation = await _shop.As<IInventoryService, InventoryValuationDto>(_owner, service => service.GetValuationAsync());
        // Quantity is 2 + 20 + 3 + 0 = 25. Cost is 2×10 + 20×4 + 3×100 = 400. Retail is 2×15 +
        // 20×6 + 3×150 = 600. Margin is 600 − 400 = 200. The untracked Bag is not counted in
        // TotalItems.
        Assert.Equal((4, 25, 400m, 600m, 200m),
            (valuation.TotalItems, valuation.TotalQuantity, valuation.TotalCostValue, valuation.TotalRetailValue, valuation.TotalPotentialMargin));
        // Apparel's 300 is Shirt - S alone. Pantry's 100 is Rice's 20 plus Salt's 80.
        Assert.Equal([("Apparel", 300m), ("Pantry", 100m)], valuation.Categories.Select(category => (category.CategoryName, category.CostValue)));

        var audit = await _shop.As<IInventoryService, List<InventoryAuditLogDto>>(_owner, service => service.GetAuditAsync());
        // Only tenant 1's row comes back, named after its product.
        Assert.Equal(("Rice", "GST mapping"), (Assert.Single(audit).DisplayName, audit[0].Action));
    }

    [Fact]
    public async Task Reorder_suggestions_rank_items_by_urgency_and_name_their_last_supplier()
    {
        // Soap is above its reorder level (8 > 5), yet it is expected in the report because of its
        // 45 units sold ten days ago.
        var soap = _shop.AddProduct(_shop.AddCategory(_outlet, "Care"), "Soap", 5, 8, cost: 2, reorderLevel: 5);
        Movement(soap, StockMovementType.SaleOut, 45, 10, ReferenceType.CustomerInvoice);
        Movement(_rice, StockMovementType.SaleOut, 3, 5, ReferenceType.CustomerInvoice);
        // The rates asserted below fit 3 units over 30 days for Rice (0.1) and 45 over 30 for Soap
        // (1.5). This 40-day-old sale does not enter Rice's rate.
        Movement(_rice, StockMovementType.SaleOut, 30, 40, ReferenceType.CustomerInvoice);
        var supplier = _shop.Add(new Supplier { ClientTenantId = 1, Name = "Agro", IsActive = true });
        // Rice's only receipt names Agro as supplier; the other rows have no receipt history.
        _shop.Add(new GoodsReceiptNote
        {
            ClientTenantId = 1, OutletId = _outlet.Id, SupplierId = supplier.Id, GrnNumber = "GRN-000001", Status = "Completed",
            GrnDate = DateTime.UtcNow.Date, Lines = [new() { ProductId = _rice.Id, QuantityReceived = 1 }]
        });

        var report = await _shop.As<IInventoryService, InventoryReorderReportDto>(_owner, service => service.GetReorderSuggestionsAsync());

        // Expected order runs Urgent, High, Watch. Shirt - M is the one with no stock.
        Assert.Equal(
            [("Shirt - M", "Urgent", 4, "No supplier history"), ("Rice", "High", 8, "Agro"), ("Soap", "Watch", 13, "No supplier history")],
            report.Rows.Select(row => (row.DisplayName, row.Priority, row.SuggestedOrderQuantity, row.SupplierId is null ? "No supplier history" : row.SupplierName)));
        Assert.Equal((0.1m, 1.5m), (report.Rows[1].AverageDailySale, report.Rows[2].AverageDailySale));
        // Quantities are 4 + 8 + 13 = 25. Cost at each item's purchase price is 4×100 + 8×10 +
        // 13×2 = 506.
        Assert.Equal((3, 1, 25, 506m), (report.TotalSuggestedItems, report.UrgentItems, report.SuggestedOrderQuantity, report.EstimatedPurchaseCost));
        Assert.Equal(["No supplier history", "Agro"], report.SupplierGroups.Select(group => group.SupplierName));
    }

    [Fact]
    public async Task Ageing_buckets_stock_by_its_last_sale_and_the_ledger_replays_running_balances()
    {
        // Rice history, oldest first: +10, a sale of 3, a count set to 5, then +2. Salt's only
        // movement is a receipt 40 days ago.
        Movement(_rice, StockMovementType.StockIn, 10, 4);
        Movement(_rice, StockMovementType.SaleOut, 3, 3, ReferenceType.CustomerInvoice);
        Movement(_rice, StockMovementType.Adjustment, 5, 2);
        Movement(_rice, StockMovementType.StockIn, 2, 1);
        Movement(_salt, StockMovementType.StockIn, 20, 40);

        var ageing = await _shop.As<IInventoryService, InventoryAgeingReportDto>(_owner, service => service.GetAgeingAsync());
        // Salt has no sale, so its 40 days match its receipt. Rice's 3 days match its sale. Shirt
        // - M and Bag hold no stock and are absent.
        Assert.Equal([("Salt", "Dormant", 40), ("Rice", "Fresh", 3), ("Shirt - S", "Fresh", 0)],
            ageing.Rows.Select(row => (row.DisplayName, row.Bucket, row.DaysSinceLastSale)));
        // The dormant value of 80 is Salt's 20 units at cost 4.
        Assert.Equal((1, 80m, "No sale recorded"), (ageing.DormantItems, ageing.DormantStockValue, ageing.Rows[0].Recommendation));

        Task<List<StockLedgerLineDto>> Ledger(DateTime? from, int? outletId)
            => _shop.As<IInventoryService, List<StockLedgerLineDto>>(_owner, service => service.GetLedgerAsync(new() { ProductId = _rice.Id, OutletId = outletId, FromDate = from }));
        // Lines come newest first, with the balance replayed from 0: 0 + 10 = 10, 10 − 3 = 7, the
        // count sets 5 with no in or out, then 5 + 2 = 7. The ledger ends at 7 although Rice's
        // stored stock is 2, because it is rebuilt from movements alone.
        Assert.Equal([(7, 2, 0), (5, 0, 0), (7, 0, 3), (10, 10, 0)], (await Ledger(null, _outlet.Id)).Select(line => (line.BalanceAfter, line.InQuantity, line.OutQuantity)));
        // The cutoff 2.5 days back drops the two older lines, yet the remaining balances of 5 and
        // 7 still build on the earlier history.
        Assert.Equal([7, 5], (await Ledger(DateTime.UtcNow.AddDays(-2.5), _outlet.Id)).Select(line => line.BalanceAfter));
        // Without an outlet the ledger covers every outlet of the tenant.
        Assert.Equal([7, 5, 7, 10], (await Ledger(null, null)).Select(line => line.BalanceAfter));
    }

    [Fact]
    public async Task Stock_is_adjusted_tax_mapped_and_made_unavailable_with_an_audit_trail()
    {
        // Rice goes 2 + 5 = 7, and the reason is stored trimmed.
        await Adjust(new() { ProductId = _rice.Id, MovementType = StockMovementType.StockIn, Quantity = 5, Reason = " Found in store " });
        Assert.Equal(7, _shop.Read(db => db.Products.Find(_rice.Id)!.StockQuantity));
        // An Adjustment sets the count, so stock becomes 4, not 7 + 4.
        await Adjust(new() { ProductId = _rice.Id, MovementType = StockMovementType.Adjustment, Quantity = 4 });
        Assert.Equal(4, _shop.Read(db => db.Products.Find(_rice.Id)!.StockQuantity));
        var variantId = _shirt.Variants.First().Id;
        // Stock-in on variant S takes it from 3 to 5 and leaves the parent's own stock at 0.
        await Adjust(new() { ProductId = _shirt.Id, ProductVariantId = variantId, MovementType = StockMovementType.StockIn, Quantity = 2 });
        Assert.Equal((5, 0), _shop.Read(db => (db.ProductVariants.Find(variantId)!.StockQuantity, db.Products.Find(_shirt.Id)!.StockQuantity)));
        // The second and third changes used the default reason supplied by Adjust.
        Assert.Equal(["Found in store", "Stock count", "Stock count"], _shop.Read(db => db.StockMovements.OrderBy(movement => movement.Id).Select(movement => movement.Reason).ToList()));

        // The HSN is stored trimmed. The GST type was already CGST + SGST from AddProduct and
        // stays unchanged.
        await _shop.As<IInventoryService>(_owner, service => service.MapTaxAsync(new() { ProductId = _rice.Id, HsnCode = " 1006 ", TaxRate = 5 }));
        await _shop.As<IInventoryService>(_owner, service => service.SetAvailabilityAsync(new() { ProductId = _salt.Id, IsActive = false }));

        var rice = _shop.Read(db => db.Products.Find(_rice.Id)!);
        Assert.Equal(("1006", "CGST + SGST", 5m), (rice.HsnCode, rice.GstType, rice.TaxRate));
        var overview = await _shop.As<IInventoryService, InventoryOverviewDto>(_owner, service => service.GetOverviewAsync());
        // An inactive product is left out of the overview.
        Assert.DoesNotContain(overview.Products, item => item.ProductName == "Salt");
        var audit = await _shop.As<IInventoryService, List<InventoryAuditLogDto>>(_owner, service => service.GetAuditAsync());
        // Newest entry first. The before and after values are the formatted tax or availability
        // state.
        Assert.Equal(
            [("Salt", "Availability", "Available", "Inactive"), ("Rice", "GST mapping", "HSN 2106 | CGST + SGST | GST 0% | Cess 0%", "HSN 1006 | CGST + SGST | GST 5% | Cess 0%")],
            audit.Select(log => (log.DisplayName, log.Action, log.BeforeValue, log.AfterValue)));

        // The whitespace reason reaches the service because Adjust replaces only an empty string.
        await Fails<BusinessRuleException>(() => Adjust(new() { ProductId = _rice.Id, Reason = " ", Quantity = 1 }), "Adjustment reason is required.");
    }

    [Fact]
    public async Task Stock_changes_refuse_negative_stock_untracked_items_foreign_products_and_missing_permission()
    {
        // Rice holds 2, so a sale of 3 would take it to −1.
        await Fails<BusinessRuleException>(() => Adjust(new() { ProductId = _rice.Id, MovementType = StockMovementType.SaleOut, Quantity = 3 }),
            "Stock cannot go below zero. Reduce the quantity or use a stock count adjustment.");
        await Fails<BusinessRuleException>(() => Adjust(new() { ProductId = _bag.Id, MovementType = StockMovementType.StockIn, Quantity = 3 }),
            "This product is not stock-tracked.");
        // The variant belongs to Shirt, not Rice.
        await Fails<BusinessRuleException>(() => Adjust(new() { ProductId = _rice.Id, ProductVariantId = _shirt.Variants.First().Id, Quantity = 3 }),
            "Selected variant was not found for this product.");
        // Tenant 2's owner cannot find tenant 1's Rice, even with tenant 1's outlet id set.
        await Fails<BusinessRuleException>(() => Adjust(new() { ProductId = _rice.Id, Quantity = 3 }, Owner(2)), "Product not found.");
        // The cashier holds only pos.billing.
        await Fails<BusinessRuleException>(
            () => _shop.As<IInventoryService>(Staff(1, 7, "CASHIER", _outlet.Id), service => service.MapTaxAsync(new() { ProductId = _rice.Id, HsnCode = "1006" })),
            "You do not have permission to update product HSN/GST mapping.");
        // Every refused change left Rice's stock at 2 and wrote no movement.
        Assert.Equal((2, 0), _shop.Read(db => (db.Products.Find(_rice.Id)!.StockQuantity, db.StockMovements.Count())));
    }
}
