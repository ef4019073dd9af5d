/*
 * Runs the shift service as owners and staff of a tenant 1 outlet, covering opening, current and
 * by-id reads, history, closing with a cash count, and the rules that block each of these.
 * Invoices and parked bills are written straight into the database with fixture helpers, so the
 * totals on a closed shift come from what the service reads back rather than from billing. Each
 * test builds its own shop.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Shifts are opened, billed into, closed with their cash count and read back.
/// </summary>
public sealed class ShiftTests : IDisposable
{
    private readonly PosFixture _shop = NewShop();
    private readonly Outlet _outlet;
    private readonly AuthUserDto _owner;

    public ShiftTests()
    {
        _outlet = _shop.AddOutlet(1);
        _owner = Owner(1, _outlet.Id);
    }

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// The service declares CloseAsync's result nullable, and these helpers assume a summary came
    /// back.
    /// </summary>
    private async Task<ShiftSummaryDto> Close(AuthUserDto user, CloseShiftDto request)
        => (await _shop.As<IShiftService, ShiftSummaryDto?>(user, service => service.CloseAsync(request)))!;

    private async Task<ShiftSummaryDto> Current()
        => (await _shop.As<IShiftService, ShiftSummaryDto?>(_owner, service => service.GetCurrentAsync(_outlet.Id)))!;

    private Task<ShiftSummaryDto?> ById(AuthUserDto user, int id)
        => _shop.As<IShiftService, ShiftSummaryDto?>(user, service => service.GetByIdAsync(id));

    private Task<List<ShiftSummaryDto>> History(AuthUserDto user)
        => _shop.As<IShiftService, List<ShiftSummaryDto>>(user, service => service.GetHistoryAsync(_outlet.Id));

    [Fact]
    public async Task A_shift_is_opened_sold_into_and_closed_with_its_expected_cash()
    {
        var shift = await _shop.OpenShift(_owner, _outlet.Id, 500);
        // The shift is open, holds the opening cash, and is owned by the user who opened it.
        Assert.Equal(("Open", 500m, true), (shift.Status, shift.OpeningCash, shift.IsOwnedByCurrentUser));
        Assert.Equal(shift.Id, (await Current()).Id);
        Assert.Equal(shift.Id, (await _shop.As<IShiftService, ShiftSummaryDto?>(_owner, service => service.RequireUsableOpenShiftAsync(_outlet.Id)))!.Id);
        // A user may have only one open shift at an outlet.
        await Fails<BusinessRuleException>(() => _shop.OpenShift(_owner, _outlet.Id), "Owner 1 already has an open shift at this outlet.");

        var now = DateTime.UtcNow;
        // Three invoices belong to the shift. The 999 has no shift id and must stay out of every
        // total.
        _shop.AddInvoice(_outlet, now, 300, shift.Id, payments: [(PaymentMethod.Cash, 300)]);
        _shop.AddInvoice(_outlet, now, 200, shift.Id, payments: [(PaymentMethod.Card, 150), (PaymentMethod.Upi, 50)]);
        _shop.AddInvoice(_outlet, now, 50, shift.Id, isReturn: true, payments: [(PaymentMethod.Cash, 50)]);
        _shop.AddInvoice(_outlet, now, 999, payments: [(PaymentMethod.Cash, 999)]);

        // Expected cash is opening 500 + cash sale 300 − cash refund 50 = 750. Counting 740 gives
        // a variance of −10.
        var closed = await Close(_owner, new()
        {
            ShiftId = shift.Id, CountedCash = 740, Notes = " short by ten ",
            ReconciliationLines = [new() { PaymentMode = " ", SystemAmount = 1 }, new() { PaymentMode = "Cash", SystemAmount = 750, ManualAmount = 740, Difference = -10 }]
        });

        // The notes are trimmed.
        Assert.Equal(("Closed", 750m, -10m, "short by ten"), (closed.Status, closed.ExpectedCash, closed.CashVariance, closed.Notes));
        // Total is 300 + 200 − 50 = 450 and cash is 300 − 50 = 250. Only the two sales count as
        // invoices.
        Assert.Equal((450m, 250m, 150m, 50m, 2), (closed.TotalSales, closed.CashSales, closed.CardSales, closed.UpiSales, closed.InvoiceCount));
        // The line with a blank payment mode is dropped, leaving Cash numbered 1.
        Assert.Equal(("Cash", 1), (Assert.Single(closed.ReconciliationLines).PaymentLabel, closed.ReconciliationLines[0].DisplayOrder));
        Assert.Equal(closed.Id, Assert.Single(await History(_owner)).Id);
        Assert.Equal((740m, -10m), ((await ById(_owner, shift.Id))!.CountedCash, (await ById(_owner, shift.Id))!.CashVariance));
        var next = await Current();
        // With no shift open, the current read returns a summary with id 0. It suggests the last
        // counted cash, 740, as the next opening amount.
        Assert.Equal((0, 740m), (next.Id, next.SuggestedOpeningCash));
    }

    [Fact]
    public async Task A_shift_closes_once_and_only_without_its_openers_parked_bills()
    {
        var shift = await _shop.OpenShift(_owner, _outlet.Id);
        // An open parked bill, held by the shift's opener at this outlet.
        var bill = _shop.Add(new ParkedBill
        {
            Id = Guid.NewGuid(), OutletId = _outlet.Id, ClientTenantId = 1, HeldByUserId = _owner.UserId, Status = "Open",
            ParkedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        });

        await Fails<BusinessRuleException>(() => Close(_owner, new() { ShiftId = shift.Id }), "Resolve 1 parked bill(s) before closing this shift.");
        // Deleting the parked bill clears the way for the close.
        await _shop.As<IParkedBillService>(_owner, service => service.DeleteAsync(bill.Id));
        Assert.Equal("Closed", (await Close(_owner, new() { ShiftId = shift.Id })).Status);
        // A second close of the same shift is refused.
        await Fails<BusinessRuleException>(() => Close(_owner, new() { ShiftId = shift.Id }), "Shift is already closed.");
    }

    [Fact]
    public async Task Staff_see_and_close_only_their_own_shifts_and_other_tenants_none()
    {
        var cashier = Staff(1, 7, "CASHIER", _outlet.Id);
        var colleague = Staff(1, 8, "CASHIER", _outlet.Id);
        var other = Owner(2, _shop.AddOutlet(2).Id);
        var shift = await _shop.OpenShift(cashier, _outlet.Id);
        // The owner opens a separate shift of their own at the same outlet, which the one-per-user
        // rule allows.
        await _shop.OpenShift(_owner, _outlet.Id);

        // A colleague with the same role cannot close the cashier's shift.
        await Fails<BusinessRuleException>(() => Close(colleague, new() { ShiftId = shift.Id }),
            "You cannot close CASHIER 7's shift. Owner Admin may close any employee shift. A Manager needs the 'Close another employee's shift' permission, access to this outlet, and manager recovery enabled in the outlet shift policy.");
        Assert.Null(await ById(colleague, shift.Id));
        Assert.Null(await ById(other, shift.Id));
        // A manager built without an outlet does not see the shift either.
        Assert.Null(await ById(Staff(1, 9, "MANAGER"), shift.Id));
        Assert.Empty(await History(colleague));
        Assert.Equal([shift.Id], (await History(cashier)).Select(item => item.Id));
        // The owner sees both shifts in the outlet's history.
        Assert.Equal(2, (await History(_owner)).Count);
        // Another tenant's owner is refused the outlet's history rather than shown an empty list.
        await Fails<BusinessRuleException>(() => History(other), "Selected outlet does not belong to your client account.");
        // The owner can close an employee's shift.
        Assert.Equal("Closed", (await Close(_owner, new() { ShiftId = shift.Id })).Status);
    }

    [Fact]
    public async Task Outside_the_outlets_shift_window_only_a_manual_open_by_an_owner_is_allowed()
    {
        // A window that starts two hours from now in the business time zone never holds the
        // present moment.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata"));
        // The window is set from local time plus two and plus three hours, in HH:mm format.
        _shop.Read(db =>
        {
            var outlet = db.Outlets.Find(_outlet.Id)!;
            (outlet.ShiftStartTime, outlet.ShiftEndTime) = (local.AddHours(2).ToString("HH:mm"), local.AddHours(3).ToString("HH:mm"));
            return db.SaveChanges();
        });
        // Even the owner is refused while manual opening is off.
        var refused = await Assert.ThrowsAsync<BusinessRuleException>(() => _shop.OpenShift(_owner, _outlet.Id));
        Assert.StartsWith("This outlet allows shift opening only during ", refused.Message);

        _shop.Read(db =>
        {
            db.Outlets.Find(_outlet.Id)!.AllowManualShiftOpen = true;
            return db.SaveChanges();
        });
        // Manual opening is now allowed, yet a cashier is still refused.
        var cashierRefused = await Assert.ThrowsAsync<BusinessRuleException>(() => _shop.OpenShift(Staff(1, 7, "CASHIER", _outlet.Id), _outlet.Id));
        Assert.EndsWith("Manual open is allowed only for Super Admin, Owner Admin, or Manager.", cashierRefused.Message);
        // The owner may open manually outside the window.
        Assert.Equal("Open", (await _shop.OpenShift(_owner, _outlet.Id)).Status);
    }
}
