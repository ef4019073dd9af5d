/*
 * Tests the parked-bill service against the SQLite database: parking, editing, recalling, removing
 * and listing bills for one outlet, and the rules that refuse other cases. The constructor seeds
 * one outlet in tenant 1, an owner bound to it, two products and an active table T1. Every helper
 * calls the service as that owner unless a test passes another caller. Parking needs an open
 * shift, so each test opens one before it parks.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Parked bills are parked, edited, recalled, removed and listed per outlet.
/// </summary>
public sealed class ParkedBillTests : IDisposable
{
    /// <summary>
    /// Built per test instance, so each test has its own database.
    /// </summary>
    private readonly PosFixture _shop = NewShop();
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;
    private readonly Product _tea;
    private readonly Product _cake;

    public ParkedBillTests()
    {
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
        var category = _shop.AddCategory(_outlet, "Cafe");
        _tea = _shop.AddProduct(category, "Tea", 100, 10);
        _cake = _shop.AddProduct(category, "Cake", 250, 5);
        // The only table; T1 resolves, while T9 in the second test does not.
        _shop.Add(new DiningTable { OutletId = _outlet.Id, Code = "T1", Section = "Hall", IsActive = true });
    }

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// One line per product and quantity, priced at the product's SellingPrice, always for the
    /// seeded outlet; calling it with no arguments gives an empty item list, which parking refuses.
    /// </summary>
    private UpsertParkedBillDto Request(params (Product Product, int Quantity)[] lines) => new()
    {
        OutletId = _outlet.Id,
        Items = lines.Select(line => new ParkedBillItemDto { ProductId = line.Product.Id, Quantity = line.Quantity, UnitPrice = line.Product.SellingPrice }).ToList()
    };

    /// <summary>
    /// user ?? _owner lets a test swap in another caller while defaulting to the owner.
    /// </summary>
    private Task<ParkedBillDto> Park(UpsertParkedBillDto request, AuthUserDto? user = null)
        => _shop.As<IParkedBillService, ParkedBillDto>(user ?? _owner, service => service.CreateAsync(request));

    private Task<ParkedBillDto> Recall(Guid id, AuthUserDto? user = null)
        => _shop.As<IParkedBillService, ParkedBillDto>(user ?? _owner, service => service.RecallAsync(id));

    private Task<List<ParkedBillDto>> List() => _shop.As<IParkedBillService, List<ParkedBillDto>>(_owner, service => service.GetAllAsync(_outlet.Id));

    [Fact]
    public async Task A_bill_is_parked_edited_recalled_with_its_lines_and_another_removed()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        var request = Request((_tea, 2), (_cake, 1));
        // The padding checks that the table code is trimmed before lookup and storage.
        request.TableCode = " T1 ";
        var first = await Park(request);
        // A caller-supplied token is trimmed and kept as given, while the first bill, with no
        // token, gets a generated one numbered per outlet, here 0001.
        var second = await Park(new() { OutletId = _outlet.Id, Token = " 7 ", Items = [new() { ProductId = _cake.Id, Quantity = 1 }] });

        // Defaults for a bill with no customer: status Open, customer name Walk-in Customer, and
        // the holder named after the caller.
        Assert.Equal(($"KOT-{_outlet.Id}-0001", "Open", "Walk-in Customer", "T1", "Owner 1"),
            (first.Token, first.Status, first.CustomerName, first.TableCode, first.HeldByName));
        Assert.Equal(["Tea", "Cake"], first.Items.Select(item => item.ProductName));
        // A parked bill expires exactly 24 hours after it was parked.
        Assert.Equal(first.ParkedAt.AddHours(24), first.ExpiresAt);
        Assert.Equal("7", second.Token);
        // Both sides are ordered because the listing order is not part of the contract.
        Assert.Equal(new[] { first.Id, second.Id }.Order(), (await List()).Select(bill => bill.Id).Order());

        var edit = Request((_tea, 3));
        edit.CustomerId = _shop.Add(new Customer { ClientTenantId = 1, Name = "Asha", IsActive = true }).Id;
        // Update replaces the line set: the bill keeps its token and ends with a single tea line
        // at quantity 3.
        var edited = await _shop.As<IParkedBillService, ParkedBillDto>(_owner, service => service.UpdateAsync(first.Id, edit));
        Assert.Equal((first.Token, 3), (edited.Token, Assert.Single(edited.Items).Quantity));
        // Only one tea row remains, so the old lines were removed, not appended to.
        Assert.Equal(1, _shop.Read(db => db.ParkedBillItems.Count(item => item.ProductId == _tea.Id)));

        // Recall sets status Recalled and records who recalled it, keeping the customer set by the
        // edit.
        var recalled = await Recall(first.Id);
        Assert.Equal(("Recalled", "Owner 1", "Asha", "Tea"), (recalled.Status, recalled.RecalledByName, recalled.CustomerName, Assert.Single(recalled.Items).ProductName));
        // Delete marks the row Removed instead of deleting it, and the list shows only open bills,
        // so it is now empty.
        await _shop.As<IParkedBillService>(_owner, service => service.DeleteAsync(second.Id));
        Assert.Empty(await List());
        Assert.Equal(["Recalled", "Removed"], _shop.Read(db => db.ParkedBills.Select(bill => bill.Status).Order().ToList()));

        // An empty request is refused with a business rule message.
        await Fails<BusinessRuleException>(() => Park(Request()), "Add at least one item before parking the bill.");
    }

    [Fact]
    public async Task Only_open_bills_change_and_a_bill_keeps_its_outlet()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        var recalled = await Park(Request((_tea, 1)));
        await Recall(recalled.Id);
        var open = await Park(Request((_cake, 1)));

        // A recalled bill can be neither recalled nor updated again; the message names the bill's
        // token.
        await Fails<BusinessRuleException>(() => Recall(recalled.Id), $"Bill {recalled.Token} is already recalled.");
        await Fails<BusinessRuleException>(() => _shop.As<IParkedBillService, ParkedBillDto>(_owner, service => service.UpdateAsync(recalled.Id, Request((_tea, 2)))),
            $"Bill {recalled.Token} is already recalled.");
        // Deleting a recalled bill does not throw, and its status stays Recalled.
        await _shop.As<IParkedBillService>(_owner, service => service.DeleteAsync(recalled.Id));
        Assert.Equal("Recalled", _shop.Read(db => db.ParkedBills.Find(recalled.Id)!.Status));

        // A second outlet in the same tenant with its own shift open, so the refusal below comes
        // from the outlet change itself, not from ownership or shift checks.
        var annex = _shop.AddOutlet(1, "ANNEX");
        await _shop.OpenShift(_owner, annex.Id);
        var moved = Request((_cake, 2));
        moved.OutletId = annex.Id;
        await Fails<BusinessRuleException>(() => _shop.As<IParkedBillService, ParkedBillDto>(_owner, service => service.UpdateAsync(open.Id, moved)),
            "The parked bill outlet cannot be changed.");
        var atTable = Request((_tea, 1));
        atTable.TableCode = "T9";
        // Table codes are looked up within the bill's outlet.
        await Fails<BusinessRuleException>(() => Park(atTable), "Table T9 was not found for this outlet.");
    }

    [Fact]
    public async Task Parking_needs_the_callers_own_open_shift_and_outlet()
    {
        await _shop.OpenShift(_owner, _outlet.Id);
        var bill = await Park(Request((_tea, 1)));
        // A cashier in the same tenant and outlet but with no shift of their own; the owner's open
        // shift does not cover them.
        var cashier = Staff(1, 7, "CASHIER", _outlet.Id);
        var other = Owner(2, _shop.AddOutlet(2).Id);

        await Fails<BusinessRuleException>(() => Park(Request((_tea, 1)), cashier), "Open your shift for this outlet before billing.");
        await Fails<BusinessRuleException>(() => _shop.As<IParkedBillService, List<ParkedBillDto>>(other, service => service.GetAllAsync(_outlet.Id)),
            "Selected outlet does not belong to your client account.");
        // Another tenant's bill reads as not found rather than forbidden.
        await Fails<BusinessRuleException>(() => Recall(bill.Id, other), "Parked bill not found.");
    }
}
