/*
 * Tests for suppliers, goods receipt notes, purchase returns and purchase orders, run against a
 * fresh shop fixture built for each test. The constructor seeds one tenant-1 outlet and owner, a
 * category with three products, and one supplier. The helpers turn these into request DTOs and
 * call the GRN or purchase-order service as a given user through `_shop.As`. Each test then reads
 * the stored rows back through `_shop.Read` to check stock, costs, movements and statuses.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Suppliers, goods receipt notes, purchase returns and purchase orders.
/// </summary>
public sealed class PurchasingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fixture, and `Dispose` releases it, so no GRN or order
    /// numbers carry over between tests.
    /// </summary>
    private readonly PosFixture _shop = NewShop();
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;
    private readonly Product _rice;
    private readonly Product _oil;
    private readonly Product _shirt;
    private readonly Supplier _agro;

    public PurchasingTests()
    {
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
        var pantry = _shop.AddCategory(_outlet, "Pantry");
        // Rice starts with selling price 15, stock 2, cost 10 and reorder level 5; the later stock
        // and purchase-order assertions rely on these numbers.
        _rice = _shop.AddProduct(pantry, "Rice", 15, 2, cost: 10, reorderLevel: 5);
        _oil = _shop.AddProduct(pantry, "Oil", 120, 0, cost: 90);
        // Shirt tracks stock only through its single variant "S", which has cost 100 and price
        // 160; the order tests read these values back.
        _shirt = _shop.Add(new Product
        {
            ClientTenantId = 1, CategoryId = pantry.Id, Name = "Shirt", SellingPrice = 150, IsActive = true,
            Variants = [new() { ClientTenantId = 1, Name = "S", Barcode = "SH-S", TrackStock = true, PurchasePrice = 100, SellingPrice = 160, IsActive = true }]
        });
        _agro = _shop.Add(new Supplier { ClientTenantId = 1, Name = "Agro", IsActive = true });
    }

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// Both cost fields start at the given value, and a test that needs a different ex-tax cost
    /// overwrites it afterwards.
    /// </summary>
    private static GrnLineUpsertDto Line(Product product, int quantity, decimal costIncludingTax, int? variantId = null) => new()
    {
        ProductId = product.Id, ProductVariantId = variantId, QuantityReceived = quantity,
        CostPriceExcludingTax = costIncludingTax, CostPriceIncludingTax = costIncludingTax
    };

    private GrnUpsertDto Grn(params GrnLineUpsertDto[] lines) => new()
    {
        OutletId = _outlet.Id, SupplierId = _agro.Id, GrnDate = DateTime.UtcNow, SupplierInvoiceNumber = "SI-1", Lines = lines.ToList()
    };

    /// <summary>
    /// Runs as the given user, or as the tenant-1 owner when none is given; the tenant tests depend
    /// on this default.
    /// </summary>
    private Task<GrnDetailDto> Complete(GrnUpsertDto request, AuthUserDto? user = null)
        => _shop.As<IGrnService, GrnDetailDto>(user ?? _owner, service => service.CompleteAsync(request));

    private Task<GrnDetailDto> Draft(GrnUpsertDto request, AuthUserDto? user = null)
        => _shop.As<IGrnService, GrnDetailDto>(user ?? _owner, service => service.SaveDraftAsync(request));

    private Task<PurchaseReturnDto> Return(int grnId, int lineId, int quantity)
        => _shop.As<IGrnService, PurchaseReturnDto>(_owner, service => service.CreatePurchaseReturnAsync(new()
        {
            GoodsReceiptNoteId = grnId, Lines = [new() { GoodsReceiptNoteLineId = lineId, QuantityReturned = quantity }]
        }));

    /// <summary>
    /// The reorder call returns a nullable order and the result is forced non-null, so a null
    /// result shows up later as a failure in the caller. The padded notes check that they are
    /// trimmed.
    /// </summary>
    private async Task<PurchaseOrderDto> Order(params PurchaseOrderLineDto[] lines)
        => (await _shop.As<IPurchaseOrderService, PurchaseOrderDto?>(_owner, service => service.CreateFromReorderAsync(new()
        {
            OutletId = _outlet.Id, SupplierId = _agro.Id, Notes = " weekly ", Lines = lines.ToList()
        })))!;

    /// <summary>
    /// Reads the product again from the database, so the result shows what the service saved and
    /// not the seeded object.
    /// </summary>
    private int Stock(Product product) => _shop.Read(db => db.Products.Find(product.Id)!.StockQuantity);

    [Fact]
    public async Task Suppliers_are_saved_trimmed_listed_by_name_updated_and_deleted()
    {
        Task<SupplierDto> Save(SupplierUpsertDto request) => _shop.As<IGrnService, SupplierDto>(_owner, service => service.SaveSupplierAsync(request));
        // The padded name and phone are checked after listing, to prove they are trimmed on save.
        var zeta = await Save(new() { Name = " Zeta Foods ", Phone = " 98450 ", Gstin = "29ABCDE1234F1Z5", IsActive = true });
        // Saving with an existing Id updates Agro in place, renaming it and making it inactive.
        await Save(new() { Id = _agro.Id, Name = "Agro Mills", IsActive = false });

        var listed = await _shop.As<IGrnService, List<SupplierDto>>(_owner, service => service.GetSuppliersAsync());
        // The list is sorted by name and still includes the inactive supplier.
        Assert.Equal([("Agro Mills", false), ("Zeta Foods", true)], listed.Select(supplier => (supplier.Name, supplier.IsActive)));
        Assert.Equal("98450", listed[1].Phone);

        await _shop.As<IGrnService>(_owner, service => service.DeleteSupplierAsync(zeta.Id));
        Assert.Single(await _shop.As<IGrnService, List<SupplierDto>>(_owner, service => service.GetSuppliersAsync()));
        // A tenant-2 owner sees none of tenant 1's suppliers.
        Assert.Empty(await _shop.As<IGrnService, List<SupplierDto>>(Owner(2), service => service.GetSuppliersAsync()));

        await Fails<BusinessRuleException>(() => Save(new() { Name = " " }), "Supplier name is required.");
    }

    [Fact]
    public async Task A_grn_is_drafted_then_completed_raising_stock_and_costs()
    {
        // The rice line has 10 received and 2 free, ex-tax cost 50, incl-tax cost 56, 12% tax,
        // discount 10 and a new selling price 70.
        var rice = Line(_rice, 10, 56);
        (rice.FreeQuantity, rice.CostPriceExcludingTax, rice.TaxRate, rice.DiscountAmount, rice.SellingPrice) = (2, 50, 12, 10, 70);
        var oil = Line(_oil, 4, 26.78m);
        (oil.CostPriceExcludingTax, oil.TaxRate) = (25.5m, 5);
        var request = Grn(rice, oil);
        request.OtherCharges = 3.4m;

        // A draft computes its totals but leaves stock unchanged: rice stays at 2.
        var draft = await Draft(request);
        Assert.Equal(("GRN-000001", "Draft", 2), (draft.GrnNumber, draft.Status, Stock(_rice)));
        // Subtotal is 10×50 + 4×25.5 = 602. Tax is 60 + 5.1 = 65.1. Then 602 + 65.1 − 10 + 3.4 =
        // 660.5, which rounds to 661 with a round-off of 0.5. Free quantity adds nothing to cost.
        Assert.Equal((602m, 65.1m, 10m, 661m, 0.5m), (draft.SubTotal, draft.TaxTotal, draft.DiscountTotal, draft.GrandTotal, draft.RoundOff));
        // Rice is 500 + 60 − 10 = 550 and oil is 102 + 5.1 = 107.1.
        Assert.Equal([550m, 107.1m], draft.Lines.Select(line => line.LineTotal));

        // Setting the draft's Id makes completion act on the same GRN, so it keeps number
        // GRN-000001.
        request.Id = draft.Id;
        var completed = await Complete(request);

        // The item count adds free units: 10 + 2 + 4 = 16.
        Assert.Equal(("GRN-000001", "Completed", 16), (completed.GrnNumber, completed.Status, completed.ItemCount));
        var stocked = _shop.Read(db => db.Products.Find(_rice.Id)!);
        // Rice stock is 2 + 12 = 14. Purchase price takes the incl-tax cost 56, and selling price
        // takes the line's 70.
        Assert.Equal((14, 56m, 70m), (stocked.StockQuantity, stocked.PurchasePrice, stocked.SellingPrice));
        // The oil line set no selling price, and oil keeps its 120.
        Assert.Equal((4, 120m), _shop.Read(db => (db.Products.Find(_oil.Id)!.StockQuantity, db.Products.Find(_oil.Id)!.SellingPrice)));
        var movements = _shop.Read(db => db.StockMovements.OrderBy(movement => movement.Id).ToList());
        Assert.Equal([12, 4], movements.Select(movement => movement.Quantity));
        Assert.All(movements, movement => Assert.Equal((StockMovementType.StockIn, ReferenceType.Grn, completed.Id, "GRN GRN-000001"),
            (movement.MovementType, movement.ReferenceType, movement.ReferenceId!.Value, movement.Reason)));

        var listed = await _shop.As<IGrnService, List<GrnListDto>>(_owner, service => service.GetGrnsAsync(new() { Status = "Completed" }));
        Assert.Equal(("Agro", 661m), (Assert.Single(listed).SupplierName, listed[0].GrandTotal));
        var detail = await _shop.As<IGrnService, GrnDetailDto>(_owner, service => service.GetGrnAsync(completed.Id));
        // Returnable quantity includes free units, so it is 12 for rice.
        Assert.Equal([12, 4], detail!.Lines.Select(line => line.ReturnableQuantity));

        await Fails<BusinessRuleException>(() => Draft(request), "Completed GRN cannot be edited.");
    }

    [Fact]
    public async Task Grns_are_numbered_per_tenant_and_use_only_the_tenants_active_suppliers_and_outlets()
    {
        await Draft(Grn(Line(_rice, 1, 10)));
        // A second tenant-1 GRN takes the next number.
        Assert.Equal("GRN-000002", (await Draft(Grn(Line(_rice, 1, 10)))).GrnNumber);
        var otherOutlet = _shop.AddOutlet(2);
        var other = Owner(2, otherOutlet.Id);
        var otherSupplier = _shop.Add(new Supplier { ClientTenantId = 2, Name = "Beta", IsActive = true });
        var otherRice = _shop.AddProduct(_shop.AddCategory(otherOutlet), "Basmati", 20, 0);
        var otherRequest = Grn(Line(otherRice, 1, 10));
        (otherRequest.OutletId, otherRequest.SupplierId) = (otherOutlet.Id, otherSupplier.Id);
        // Numbering is per tenant, so tenant 2's first GRN is again 000001.
        Assert.Equal("GRN-000001", (await Draft(otherRequest, other)).GrnNumber);

        otherRequest.SupplierId = _agro.Id;
        // Another tenant's supplier is reported with the same message as a missing supplier.
        await Fails<BusinessRuleException>(() => Draft(otherRequest, other), "Supplier is required for GRN.");
        await Fails<BusinessRuleException>(() => Draft(Grn(Line(_rice, 1, 10)), other), "Selected outlet does not belong to your client account.");
        // The drafts saved above are enough to block deleting Agro.
        await Fails<BusinessRuleException>(() => _shop.As<IGrnService>(_owner, service => service.DeleteSupplierAsync(_agro.Id)),
            "Supplier cannot be deleted because it is already used in GRN history. Mark it inactive instead.");
        await Fails<BusinessRuleException>(() => Draft(Grn(Line(_rice, -1, 10))), "Received and free quantities cannot be negative.");
        // The delegate returns the count from SaveChanges only because `Read` needs a value; the
        // point is to make Agro inactive.
        _shop.Read(db =>
        {
            db.Suppliers.Find(_agro.Id)!.IsActive = false;
            return db.SaveChanges();
        });
        await Fails<BusinessRuleException>(() => Draft(Grn(Line(_rice, 1, 10))), "Selected supplier is inactive.");
    }

    [Fact]
    public async Task Receiving_serial_stock_needs_the_tenants_module_and_saves_nothing_without_it()
    {
        _shop.Read(db =>
        {
            db.Products.Find(_oil.Id)!.TrackingMode = "Serial";
            return db.SaveChanges();
        });

        // Rice comes first and is valid, so the check on the serial oil line must stop the whole
        // request.
        await Fails<UnauthorizedAccessException>(() => Complete(Grn(Line(_rice, 5, 10), Line(_oil, 1, 90))),
            "The serial inventory module is not enabled for this business.");

        // No GRN row exists and rice stock is still 2, so nothing from the failed completion was
        // saved.
        Assert.Equal((0, 2), _shop.Read(db => (db.GoodsReceiptNotes.Count(), db.Products.Find(_rice.Id)!.StockQuantity)));
    }

    [Fact]
    public async Task A_purchase_return_sends_back_part_of_a_completed_grn_and_its_stock()
    {
        var line = Line(_rice, 10, 56);
        line.FreeQuantity = 2;
        var grn = await Complete(Grn(line));
        var lineId = grn.Lines[0].Id;

        // Returns 3 of the 12 received units (10 plus 2 free).
        var returned = await Return(grn.Id, lineId, 3);

        // The total is 3 × 56 = 168, using the incl-tax unit cost.
        Assert.Equal(("PR-000001", "Purchase return", 3, 168m), (returned.ReturnNumber, returned.Reason, returned.ItemCount, returned.TotalAmount));
        // Stock is 2 + 12 − 3 = 11.
        Assert.Equal(11, Stock(_rice));
        var movement = _shop.Read(db => db.StockMovements.Single(item => item.MovementType == StockMovementType.PurchaseReturn));
        Assert.Equal((ReferenceType.PurchaseReturn, returned.Id, 3), (movement.ReferenceType, movement.ReferenceId!.Value, movement.Quantity));
        var listed = await _shop.As<IGrnService, List<PurchaseReturnDto>>(_owner, service => service.GetPurchaseReturnsAsync(new() { SupplierId = _agro.Id }));
        Assert.Equal((grn.GrnNumber, "Agro"), (Assert.Single(listed).GrnNumber, listed[0].SupplierName));
        var detail = await _shop.As<IGrnService, PurchaseReturnDto>(_owner, service => service.GetPurchaseReturnAsync(returned.Id));
        Assert.Equal(("Rice", 3, 56m), (Assert.Single(detail!.Lines).ProductName, detail.Lines[0].QuantityReturned, detail.Lines[0].UnitCost));
        var grnDetail = await _shop.As<IGrnService, GrnDetailDto>(_owner, service => service.GetGrnAsync(grn.Id));
        // Returnable quantity drops from 12 to 9, which is the limit quoted by the next failing
        // call.
        Assert.Equal((3, 9), (grnDetail!.Lines[0].ReturnedQuantity, grnDetail.Lines[0].ReturnableQuantity));

        await Fails<BusinessRuleException>(() => Return(grn.Id, lineId, 10), "Rice has only 9 returnable quantity.");
        var draft = await Draft(Grn(Line(_rice, 4, 10)));
        await Fails<BusinessRuleException>(() => Return(draft.Id, draft.Lines[0].Id, 1), "Purchase return can be created only for completed GRNs.");
    }

    [Fact]
    public async Task Purchase_orders_are_raised_from_reorder_lines_listed_and_cancelled()
    {
        // The oil line with a suggested quantity of 0 is left out of the order.
        var order = await Order(
            new() { ProductId = _rice.Id, SuggestedQuantity = 8 },
            new() { ProductId = _oil.Id, SuggestedQuantity = 0 },
            new() { ProductId = _shirt.Id, ProductVariantId = _shirt.Variants.First().Id, SuggestedQuantity = 4 });

        Assert.Equal(("PO-000001", "Draft", "weekly", 480m), (order.PurchaseOrderNumber, order.Status, order.Notes, order.EstimatedTotal));
        // Rice is 8 × cost 10 = 80 and Shirt S is 4 × 100 = 400, giving the estimate of 480.
        // Current stock is 2 and 0.
        Assert.Equal([("Rice", 10m, 80m, 2), ("Shirt - S", 100m, 400m, 0)],
            order.Lines.Select(line => (line.DisplayName, line.UnitCost, line.LineTotal, line.CurrentStock)));
        Assert.Equal((DateTime.UtcNow.Date, "Agro"), (order.OrderDate, order.SupplierName));

        var second = await Order(new PurchaseOrderLineDto { ProductId = _oil.Id, SuggestedQuantity = 2 });
        Assert.Equal("PO-000002", second.PurchaseOrderNumber);
        var recent = await _shop.As<IPurchaseOrderService, List<PurchaseOrderDto>>(_owner, service => service.GetRecentAsync());
        // Recent orders come newest first.
        Assert.Equal([second.Id, order.Id], recent.Select(item => item.Id));
        var fetched = await _shop.As<IPurchaseOrderService, PurchaseOrderDto?>(_owner, service => service.GetAsync(order.Id));
        // Selling price comes from the product for rice (15) and from the variant for the shirt
        // (160).
        Assert.Equal([15m, 160m], fetched!.Lines.Select(line => line.SellingPrice));

        await _shop.As<IPurchaseOrderService>(_owner, service => service.CancelAsync(order.Id));
        Assert.Equal("Cancelled", (await _shop.As<IPurchaseOrderService, PurchaseOrderDto?>(_owner, service => service.GetAsync(order.Id)))!.Status);
        // Cancellation is allowed only from Draft, so a second cancel fails.
        await Fails<BusinessRuleException>(() => _shop.As<IPurchaseOrderService>(_owner, service => service.CancelAsync(order.Id)),
            "Only draft purchase orders can be cancelled.");
        await Fails<BusinessRuleException>(() => Order(), "Select at least one reorder item before creating purchase order.");
    }

    [Fact]
    public async Task Completing_grns_against_a_purchase_order_marks_it_partly_then_fully_received()
    {
        var variantId = _shirt.Variants.First().Id;
        // The order is for rice 8 and shirt variant 4.
        var order = await Order(new() { ProductId = _rice.Id, SuggestedQuantity = 8 }, new() { ProductId = _shirt.Id, ProductVariantId = variantId, SuggestedQuantity = 4 });
        GrnUpsertDto AgainstOrder(params GrnLineUpsertDto[] lines)
        {
            var request = Grn(lines);
            (request.HasPurchaseOrder, request.PurchaseOrderNumber) = (true, order.PurchaseOrderNumber);
            return request;
        }
        Task<string> Status() => _shop.As<IPurchaseOrderService, string>(_owner, async service => (await service.GetAsync(order.Id))!.Status);

        // The first GRN has no shirt line, so the order is only partly received.
        await Complete(AgainstOrder(Line(_rice, 8, 10)));
        Assert.Equal("Partially Received", await Status());
        // Although 8 + 6 rice would cover the order, the status stays partial. The asserted
        // statuses follow each GRN's own quantities against the order rather than running totals.
        await Complete(AgainstOrder(Line(_rice, 6, 10), Line(_shirt, 4, 100, variantId)));
        Assert.Equal("Partially Received", await Status());
        // Only this GRN receives the full 8 rice and 4 shirts, and the order becomes Received.
        await Complete(AgainstOrder(Line(_rice, 8, 10), Line(_shirt, 4, 100, variantId)));
        Assert.Equal("Received", await Status());
        // The two shirt GRNs of 4 each leave the variant with 8.
        Assert.Equal(8, _shop.Read(db => db.ProductVariants.Find(variantId)!.StockQuantity));
    }
}
