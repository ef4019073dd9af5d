/*
 * Tests the table-order service and the digital menu on one outlet. It has two dining tables, T2
 * added before T1, and a Dine In menu listing Paneer (price 200, stock 10, menu price 180), Soup
 * (untracked, stock 0) and Lassi (tracked, stock 0). Staff-side calls run as the owner and need an
 * open shift, while guest calls run with a null user and are placed here without one. KOT tokens
 * come from the outlet's KOT series, so a test's first token is KOT-{outlet}-0001. Every token
 * issued advances the series, including one only read through GetNextKotTokenAsync.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Table orders with KOT tokens, the external (QR) order queue and the guest's
/// digital menu.
/// </summary>
public sealed class TableOrderTests : IDisposable
{
    private readonly PosFixture _shop = NewShop();
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;
    private readonly Product _paneer;
    private readonly Product _soup;
    private readonly Menu _menu;

    public TableOrderTests()
    {
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
        var kitchen = _shop.AddCategory(_outlet, "Kitchen");
        _paneer = _shop.AddProduct(kitchen, "Paneer", 200, 10);
        _soup = _shop.AddProduct(kitchen, "Soup", 80, 0, trackStock: false);
        var lassi = _shop.AddProduct(kitchen, "Lassi", 60, 0);
        // T2 is inserted before T1, but the tables list is expected in code order, so index 0 is
        // T1.
        _shop.Add(new DiningTable { OutletId = _outlet.Id, Code = "T2", Section = "Hall", IsActive = true });
        _shop.Add(new DiningTable { OutletId = _outlet.Id, Code = "T1", Section = "Hall", IsActive = true });
        // Paneer's override of 180 is what a guest pays. Staff saves carry their own UnitPrice.
        _menu = _shop.Add(new Menu
        {
            OutletId = _outlet.Id, Name = "All day", ServiceMode = "Dine In", IsActive = true,
            Products =
            [
                new() { ProductId = _paneer.Id, PriceOverride = 180, DisplayOrder = 1, IsAvailable = true },
                new() { ProductId = _soup.Id, DisplayOrder = 2, IsAvailable = true },
                new() { ProductId = lassi.Id, DisplayOrder = 3, IsAvailable = true }
            ]
        });
    }

    public void Dispose() => _shop.Dispose();

    private Task<List<DiningTableDto>> Tables(AuthUserDto? user = null)
        => _shop.As<ITableOrderService, List<DiningTableDto>>(user ?? _owner, service => service.GetTablesAsync());

    /// <summary>
    /// Each save sends the table's whole item list, in Dine In mode.
    /// </summary>
    private async Task<TableOrderDto> Save(string tableCode, params TableOrderItemDto[] items)
        => (await _shop.As<ITableOrderService, TableOrderDto?>(_owner, service => service.SaveAsync(tableCode, new() { ServiceMode = "Dine In", Items = items.ToList() })))!;

    /// <summary>
    /// Guest caller (null user), always placing the order as customer Ria.
    /// </summary>
    private Task<DigitalMenuOrderResultDto> GuestOrder(string tableCode, params DigitalMenuOrderLineDto[] lines)
        => _shop.As<IDigitalMenuService, DigitalMenuOrderResultDto>(null, service => service.SubmitOrderAsync(_outlet.Id, new()
        {
            TableCode = tableCode, CustomerName = "Ria", Items = lines.ToList()
        }));

    /// <summary>
    /// Runs a queue action as the owner and returns the updated order.
    /// </summary>
    private async Task<TableOrderDto> Queue(Func<ITableOrderService, Task<TableOrderDto?>> call) => (await _shop.As(_owner, call))!;

    private DiningTableStatus TableStatus(string code) => _shop.Read(db => db.DiningTables.Single(table => table.Code == code).Status);

    [Fact]
    public async Task A_table_is_opened_with_a_kot_token_ordered_into_and_closed()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        // T1 sorts first even though it was inserted second.
        Assert.Equal([("T1", DiningTableStatus.Free), ("T2", DiningTableStatus.Free)], (await Tables()).Select(table => (table.Code, table.Status)));

        var opened = await _shop.As<ITableOrderService, TableOrderDto>(_owner, service => service.OpenAsync("T1"));
        // The first token of this outlet's KOT series.
        Assert.Equal(($"KOT-{_outlet.Id}-0001", "T1"), (opened.Token, opened.TableCode));
        Assert.Equal(DiningTableStatus.Reserved, TableStatus("T1"));

        await Save("T1", new TableOrderItemDto { ProductId = _soup.Id, Quantity = 5, UnitPrice = 80 });
        // The second save replaces the first, leaving only 2 items, so the 5 soups are gone. A
        // line with no note reads "Regular", and " less salt " is trimmed.
        var saved = await Save("T1", new() { ProductId = _paneer.Id, Quantity = 2, UnitPrice = 200 }, new() { ProductId = _soup.Id, Quantity = 1, UnitPrice = 80, Note = " less salt " });
        Assert.Equal([("Paneer", "Regular"), ("Soup", "less salt")], saved.Items.Select(item => (item.ProductName, item.Note)));
        Assert.Equal(2, _shop.Read(db => db.TableOrderItems.Count()));
        var t1 = (await Tables())[0];
        // Total is 2×200 + 1×80 = 480. The guest count of 3 matches this save's quantities, 2 + 1.
        Assert.Equal((DiningTableStatus.Occupied, 3, 480m, opened.Token), (t1.Status, t1.GuestCount, t1.Total, t1.Token));

        // Reading the next token uses up 0002, so the order saved on T2 below gets 0003.
        Assert.Equal($"KOT-{_outlet.Id}-0002", await _shop.As<ITableOrderService, string>(_owner, service => service.GetNextKotTokenAsync(_outlet.Id)));
        await _shop.As<ITableOrderService>(_owner, service => service.CloseAsync("T1"));
        t1 = (await Tables())[0];
        Assert.Equal((DiningTableStatus.Free, null, 0m), (t1.Status, t1.ActiveOrderId, t1.Total));

        // Saving to a table with no open order opens one with a fresh token.
        var direct = await Save("T2", new TableOrderItemDto { ProductId = _soup.Id, Quantity = 2, UnitPrice = 80 });
        Assert.Equal(($"KOT-{_outlet.Id}-0003", DiningTableStatus.Occupied), (direct.Token, TableStatus("T2")));

        await Fails<BusinessRuleException>(() => _shop.As<ITableOrderService, TableOrderDto>(_owner, service => service.OpenAsync("T9")), "Table T9 not found.");
    }

    [Fact]
    public async Task Table_orders_need_an_open_shift_an_outlet_and_a_table_the_caller_may_see()
    {
        // No shift has been opened in this test yet.
        await Fails<BusinessRuleException>(() => _shop.As<ITableOrderService, TableOrderDto>(_owner, service => service.OpenAsync("T1")),
            "Open your shift for this outlet before billing.");
        await Fails<BusinessRuleException>(() => _shop.As<ITableOrderService, string>(_owner, service => service.GetNextKotTokenAsync(0)),
            "Outlet is required to generate a KOT token.");
        // Tenant 2's owner has their own outlet and shift but sees none of tenant 1's tables.
        var other = Owner(2, _shop.AddOutlet(2).Id);
        await _shop.OpenShift(other, other.OutletIds[0]);
        Assert.Empty(await Tables(other));
        await Fails<BusinessRuleException>(() => _shop.As<ITableOrderService, TableOrderDto>(other, service => service.OpenAsync("T1")), "Table T1 not found.");
    }

    [Fact]
    public async Task The_digital_menu_shows_what_can_be_ordered_and_takes_a_guests_order_for_confirmation()
    {
        // The table code is trimmed, and the call runs with no user.
        var menu = (await _shop.As<IDigitalMenuService, DigitalMenuDto?>(null, service => service.GetMenuAsync(_outlet.Id, " T1 ")))!;
        Assert.Equal(("T1", "All day"), (menu.TableCode, menu.MenuName));
        // Lassi is left out because it is tracked with no stock, while untracked Soup shows at
        // stock 0. Paneer shows its menu price of 180.
        Assert.Equal([("Paneer", 180m), ("Soup", 80m)], menu.Items.Select(item => (item.ProductName, item.Price)));
        // Only Kitchen appears, counting the 2 visible items.
        Assert.Equal(("Kitchen", 2), (Assert.Single(menu.Categories).Name, menu.Categories[0].ItemCount));

        // Two lines for the same Paneer are expected to merge into one line of 3.
        var placed = await GuestOrder("T1",
            new() { ProductId = _paneer.Id, Quantity = 2 }, new() { ProductId = _paneer.Id, Quantity = 1 }, new() { ProductId = _soup.Id, Quantity = 1, Note = " hot " });

        // Item count is 2 + 1 + 1 = 4. The total at menu prices is 3×180 + 1×80 = 620.
        Assert.Equal(($"KOT-{_outlet.Id}-0001", 4, 620m), (placed.Token, placed.ItemCount, placed.Total));
        Assert.Equal(DiningTableStatus.AwaitingConfirmation, TableStatus("T1"));
        var order = _shop.Read(db => db.TableOrders.Single());
        Assert.Equal(("QR", "New", "QR Menu"), (order.OrderSource, order.ExternalOrderStatus, order.AssignedTo));
        // Each line note carries the source and guest name, followed by the trimmed item note if
        // one was given.
        Assert.Equal([(3, "QR | Guest: Ria"), (1, "QR | Guest: Ria | Item: hot")],
            _shop.Read(db => db.TableOrderItems.OrderBy(item => item.Id).AsEnumerable().Select(item => (item.Quantity, item.Note)).ToList()));

        await Fails<BusinessRuleException>(() => GuestOrder(" ", new DigitalMenuOrderLineDto { ProductId = _soup.Id, Quantity = 1 }), "Table is required for QR ordering.");
    }

    [Fact]
    public async Task The_digital_menu_refuses_unknown_tables_unlisted_items_short_stock_and_menus_out_of_schedule()
    {
        await Fails<BusinessRuleException>(() => _shop.As<IDigitalMenuService, DigitalMenuDto?>(null, service => service.GetMenuAsync(_outlet.Id, "T9")),
            "Table T9 is not available for this outlet.");
        // Paneer's stock is 10.
        await Fails<BusinessRuleException>(() => GuestOrder("T1", new DigitalMenuOrderLineDto { ProductId = _paneer.Id, Quantity = 11 }), "Paneer does not have enough stock.");
        var unlisted = _shop.AddProduct(_shop.AddCategory(_outlet, "Bar"), "Cola", 50, 5);
        // Cola is active and in stock, but it is on no menu.
        await Fails<BusinessRuleException>(() => GuestOrder("T1", new DigitalMenuOrderLineDto { ProductId = unlisted.Id, Quantity = 1 }),
            $"Selected item {unlisted.Id} is no longer available.");
        // No refused guest order left a row behind.
        Assert.Equal(0, _shop.Read(db => db.TableOrders.Count()));

        _shop.Read(db =>
        {
            // Saved through Read's scope. An ActiveTo of yesterday, in local time, puts the only
            // menu out of schedule.
            db.Menus.Find(_menu.Id)!.ActiveTo = DateTime.Now.AddDays(-1);
            return db.SaveChanges();
        });
        await Fails<BusinessRuleException>(() => _shop.As<IDigitalMenuService, DigitalMenuDto?>(null, service => service.GetMenuAsync(_outlet.Id, "T1")),
            "No active dine-in menu is published for this outlet.");
    }

    [Fact]
    public async Task External_orders_are_queued_accepted_made_ready_or_rejected_once()
    {
        // Both guest orders are placed before any shift; the queue is read after the owner opens
        // one.
        var first = await GuestOrder("T1", new DigitalMenuOrderLineDto { ProductId = _paneer.Id, Quantity = 1 });
        await GuestOrder("T2", new DigitalMenuOrderLineDto { ProductId = _soup.Id, Quantity = 2 });
        await _shop.OpenShift(_owner, _outlet.Id);

        var queued = await _shop.As<ITableOrderService, List<DigitalOrderQueueItemDto>>(_owner, service => service.GetExternalOrdersAsync("New"));
        // T1 is 1×180; T2 is 2×80 = 160.
        Assert.Equal([("T1", 180m), ("T2", 160m)], queued.Select(item => (item.TableCode, item.Total)).Order());

        // Accepted by table code here and by order id below.
        var accepted = await Queue(service => service.AcceptExternalAsync("T1"));
        Assert.Equal(("Accepted", first.TableOrderId), (accepted.ExternalOrderStatus, accepted.Id));
        Assert.Equal(DiningTableStatus.Occupied, TableStatus("T1"));
        // A second accept of the same order is refused.
        await Fails<BusinessRuleException>(() => Queue(service => service.AcceptExternalAsync(first.TableOrderId)),
            "This order was already accepted or rejected by another counter.");
        // Food Ready is reached only from Accepted, and only once.
        Assert.Equal("Food Ready", (await Queue(service => service.MarkExternalFoodReadyAsync(first.TableOrderId))).ExternalOrderStatus);
        await Fails<BusinessRuleException>(() => Queue(service => service.MarkExternalFoodReadyAsync(first.TableOrderId)),
            "This order is not accepted, is already ready, or was handled by another user.");

        // Rejecting the order frees T2 and stamps RejectedAt.
        var rejected = await Queue(service => service.RejectExternalAsync("T2"));
        Assert.Equal("Rejected", rejected.ExternalOrderStatus);
        Assert.NotNull(rejected.RejectedAt);
        Assert.Equal(DiningTableStatus.Free, TableStatus("T2"));
        // T2 has no active order once its order is rejected.
        await Fails<BusinessRuleException>(() => Queue(service => service.RejectExternalAsync("T2")), "No active order found for table T2.");
        // The "All" filter lists both handled orders.
        var done = await _shop.As<ITableOrderService, List<DigitalOrderQueueItemDto>>(_owner, service => service.GetExternalOrdersAsync("All"));
        Assert.Equal(["Food Ready", "Rejected"], done.Select(item => item.ExternalOrderStatus).Order());
    }

    [Fact]
    public async Task An_accepted_qr_order_joins_the_tables_open_bill()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        // The staff bill opens T1 first, with its own token.
        var bill = await Save("T1", new TableOrderItemDto { ProductId = _paneer.Id, Quantity = 1, UnitPrice = 200 });
        var qr = await GuestOrder("T1", new() { ProductId = _paneer.Id, Quantity = 2 }, new() { ProductId = _soup.Id, Quantity = 1 });

        // Accepting merges the QR lines into T1's open bill, so the table keeps the bill as its
        // active order.
        await Queue(service => service.AcceptExternalAsync(qr.TableOrderId));

        var table = (await Tables())[0];
        Assert.Equal((bill.Id, bill.Token), (table.ActiveOrderId, table.Token));
        // The bill's line comes first, then the QR lines as sent: Paneer 2 and Soup 1.
        Assert.Equal([("Paneer", 1), ("Paneer", 2), ("Soup", 1)], table.Items.Select(item => (item.ProductName, item.Quantity)));
        // Merged lines keep the QR order's id and token as their source.
        Assert.All(table.Items.Skip(1), item => Assert.Equal((qr.TableOrderId, qr.Token), (item.SourceOrderId!.Value, item.SourceToken)));
        // The QR order itself is closed once its lines are merged.
        Assert.NotNull(_shop.Read(db => db.TableOrders.Find(qr.TableOrderId)!.ClosedAt));
    }
}
