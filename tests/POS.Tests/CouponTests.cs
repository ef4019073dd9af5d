/*
 * Drives the owner-admin coupon service against a SQLite-backed fixture seeded with three outlets:
 * outlets 1 and 2 belong to tenant 1, and outlet 3 belongs to tenant 2. Each test gets the service
 * through Admin, which opens a request scope for a tenant owner and keeps it until Dispose. Coupon
 * builds an active upsert DTO that started yesterday, and an optional lambda adjusts it. The tests
 * save coupons and read back how codes, names, phone numbers and day lists are normalised. They
 * also list, delete and quote coupons, and check that one tenant's coupons stay hidden from
 * another.
 */
using System.Globalization;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Coupons and their quote are EF LINQ, so they run for real on SQLite.
/// </summary>
public sealed class CouponTests : IDisposable
{
    /// <summary>
    /// Computed once when the class loads. A StartsAt of yesterday means a coupon has already
    /// started, and subtracting more days from it gives an expiry already in the past.
    /// </summary>
    private static readonly DateTime Yesterday = DateTime.UtcNow.AddDays(-1);
    private readonly PosFixture _fixture = new();

    /// <summary>
    /// Tests depend on this layout: outlet 2 is a second outlet of tenant 1, and outlet 3 belongs
    /// to the other tenant.
    /// </summary>
    public CouponTests() => _fixture.Seed(
        new Outlet { Id = 1, Code = "IND", Name = "Indiranagar", ClientTenantId = 1, IsActive = true },
        new Outlet { Id = 2, Code = "KOR", Name = "Koramangala", ClientTenantId = 1, IsActive = true },
        new Outlet { Id = 3, Code = "MYS", Name = "Mysuru", ClientTenantId = 2, IsActive = true });

    /// <summary>
    /// Scopes opened by Admin are held here so that services returned from them stay usable until
    /// the test ends.
    /// </summary>
    private readonly List<IDisposable> _scopes = new();

    public void Dispose()
    {
        // The scopes are disposed before the fixture that created them.
        _scopes.ForEach(scope => scope.Dispose());
        _fixture.Dispose();
    }

    /// <summary>
    /// The owner-admin service of a new request by the owner of the tenant.
    /// </summary>
    private IOwnerAdminService Admin(int tenant)
    {
        // Every call opens a new scope, so a later Admin(1) reads what an earlier request saved.
        var scope = _fixture.CreateScope(Owner(tenant));
        _scopes.Add(scope);
        return scope.Get<IOwnerAdminService>();
    }

    private static DiscountCouponUpsertDto Coupon(string code, string type, decimal value, Action<DiscountCouponUpsertDto>? more = null)
    {
        var coupon = new DiscountCouponUpsertDto { Code = code, DiscountType = type, Value = value, IsActive = true, StartsAt = Yesterday };
        // Runs after the defaults are set, so it can override any of them, such as StartsAt.
        more?.Invoke(coupon);
        return coupon;
    }

    [Fact]
    public async Task Two_coupons_are_saved_and_the_better_one_is_quoted_for_each_bill()
    {
        var admin = Admin(1);
        var percent = await admin.SaveDiscountCouponAsync(Coupon(" save10! ", "percent", 10, c => c.MaximumDiscount = 150));
        var flat = await admin.SaveDiscountCouponAsync(Coupon("FLAT100", "Amount", 100, c => { c.Name = "Flat hundred"; c.MinimumSubtotal = 500; c.OutletIds = [2, 1]; }));

        // The code " save10! " is trimmed, stripped of the "!" and upper-cased to SAVE10. The
        // missing name falls back to the code, and the type "percent" comes back as "Percent".
        Assert.Equal(("SAVE10", "SAVE10", "Percent"), (percent.Code, percent.Name, percent.DiscountType));
        // OutletIds [2, 1] are stored sorted as "1,2" and labelled by their count.
        Assert.Equal(("2 outlets", "1,2"), (flat.OutletName, flat.OutletIdsCsv));
        // Outlet 1 lists FLAT100 because it names outlets 1 and 2, and SAVE10 because it names no
        // outlet; the list is ordered by code.
        Assert.Equal(["FLAT100", "SAVE10"], (await admin.GetDiscountCouponsAsync(outletId: 1)).Select(coupon => coupon.Code));
        // On a 1200 bill, SAVE10 gives 10% = 120, which is under its 150 cap, while FLAT100 gives
        // 100, so the higher offer, SAVE10, is quoted.
        var big = await admin.QuoteCouponRedemptionAsync(new() { OutletId = 1, SubTotal = 1200 }, bestOffer: true);
        Assert.Equal(("SAVE10", 120m), (big!.Code, big.QuotedDiscount));
        // On an 800 bill, SAVE10 gives 80 and FLAT100 gives 100, since the 500 minimum is met, so
        // FLAT100 is quoted.
        var small = await admin.QuoteCouponRedemptionAsync(new() { OutletId = 1, SubTotal = 800 }, bestOffer: true);
        Assert.Equal(("FLAT100", 100m), (small!.Code, small.QuotedDiscount));

        await admin.DeleteDiscountCouponAsync(flat.Id);
        Assert.Equal(["SAVE10"], (await Admin(1).GetDiscountCouponsAsync()).Select(coupon => coupon.Code));

        // An expiry two days ago falls before a start date of yesterday.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => admin.SaveDiscountCouponAsync(Coupon("OLD", "Amount", 50, c => c.ExpiresAt = Yesterday.AddDays(-1))));
        Assert.Equal("Coupon expiry must be after the start date.", error.Message);
    }

    /// <summary>
    /// Traced row by row: 10% of 1000 is 100, capped to 50; 300 off a 200 bill gives 200; 499.99 is
    /// under the 500 minimum; outlet 2 is not the coupon's outlet 1; 5% of 10.50 is 0.525, which
    /// becomes 0.53.
    /// </summary>
    [Theory]
    [InlineData("Percent", 10, 50.0, 0, 1, 1000, 50.0)] // the cap
    [InlineData("Amount", 300, null, 0, 1, 200, 200.0)] // never more than the bill
    [InlineData("Amount", 100, null, 500, 1, 499.99, null)] // below the minimum bill
    [InlineData("Amount", 100, null, 0, 2, 1000, null)] // another outlet
    [InlineData("Percent", 5, null, 0, 1, 10.50, 0.53)] // a half paisa rounds away from zero
    public async Task A_quote_applies_the_cap_minimum_bill_outlet_and_rounding(string type, double value, double? cap, int minimum, int outletId, double subTotal, double? expected)
    {
        var admin = Admin(1);
        await admin.SaveDiscountCouponAsync(Coupon("OFFER", type, (decimal)value, c => { c.MaximumDiscount = (decimal?)cap; c.MinimumSubtotal = minimum; c.OutletId = 1; }));

        // The lower-case "offer" still finds the coupon saved as OFFER.
        var quote = await admin.QuoteCouponRedemptionAsync(new() { Code = "offer", OutletId = outletId, SubTotal = (decimal)subTotal });

        // A null expected value means no quote comes back at all.
        Assert.Equal((decimal?)expected, quote?.QuotedDiscount);
    }

    [Fact]
    public async Task Coupon_rules_keep_expired_day_limited_and_other_customers_coupons_from_the_bill()
    {
        var admin = Admin(1);
        // Tomorrow's three-letter day name in the invariant culture, taken from local time, so the
        // DAY coupon is not valid today.
        var tomorrow = DateTime.Now.AddDays(1).ToString("ddd", CultureInfo.InvariantCulture);
        await admin.SaveDiscountCouponAsync(Coupon("GONE", "Amount", 50, c => { c.StartsAt = Yesterday.AddDays(-5); c.ExpiresAt = Yesterday; }));
        var dayCoupon = await admin.SaveDiscountCouponAsync(Coupon("DAY", "Amount", 50, c => c.ActiveDaysCsv = $"{tomorrow.ToLowerInvariant()}, Funday,{tomorrow}"));
        var vip = await admin.SaveDiscountCouponAsync(Coupon("VIP", "Amount", 50, c => { c.CustomerPhone = "+91 98450-12345"; c.SingleUsePerCustomer = true; }));

        Assert.Equal(tomorrow, dayCoupon.ActiveDaysCsv);
        // The phone "+91 98450-12345" is kept as its digits only, and single use is stored as a
        // limit of one redemption per customer.
        Assert.Equal(("919845012345", 1), (vip.CustomerPhone, vip.MaxRedemptionsPerCustomer));
        foreach (var code in new[] { "GONE", "DAY" })
            Assert.Null(await admin.QuoteCouponRedemptionAsync(new() { Code = code, OutletId = 1, SubTotal = 500 }));
        // "98450 12345" has no 91 prefix, so its digits differ from the stored number and no quote
        // is given.
        Assert.Null(await admin.QuoteCouponRedemptionAsync(new() { Code = "VIP", CustomerPhone = "98450 12345", OutletId = 1, SubTotal = 500 }));
        Assert.Equal(50m, (await admin.QuoteCouponRedemptionAsync(new() { Code = "VIP", CustomerPhone = "+91-98450-12345", OutletId = 1, SubTotal = 500 }))!.QuotedDiscount);
        // " vip " trims and upper-cases to the existing VIP code.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => admin.SaveDiscountCouponAsync(Coupon(" vip ", "Percent", 5)));
        Assert.Equal("A coupon with this code already exists.", error.Message);
    }

    [Fact]
    public async Task Another_tenants_coupons_are_neither_listed_nor_quoted_and_their_codes_are_free()
    {
        // Tenant 2's coupon, placed at tenant 2's outlet 3.
        var welcome = await Admin(2).SaveDiscountCouponAsync(Coupon("WELCOME", "Amount", 75, c => c.OutletId = 3));
        // A super admin's edit leaves the coupon with its tenant.
        using (var platform = _fixture.CreateScope(SuperAdmin()))
            await platform.Get<IOwnerAdminService>().SaveDiscountCouponAsync(Coupon("WELCOME", "Amount", 80, c => { c.Id = welcome.Id; c.OutletId = 3; }));
        // Tenant 2 still has exactly one coupon, now with the super admin's value of 80.
        Assert.Equal(80m, Assert.Single(await Admin(2).GetDiscountCouponsAsync()).Value);
        var admin = Admin(1);

        // Tenant 1 sees none of tenant 2's coupons, and cannot quote one even at tenant 2's
        // outlet.
        Assert.Empty(await admin.GetDiscountCouponsAsync());
        Assert.Null(await admin.QuoteCouponRedemptionAsync(new() { Code = "WELCOME", OutletId = 3, SubTotal = 500 }));
        // Codes are unique only within a tenant, so tenant 1 can save WELCOME too.
        Assert.Equal("WELCOME", (await admin.SaveDiscountCouponAsync(Coupon("welcome", "Amount", 20))).Code);
        // A quote with no OutletId is refused rather than returning null.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => admin.QuoteCouponRedemptionAsync(new() { Code = "WELCOME", SubTotal = 500 }));
        Assert.Equal("Outlet is required for coupon redemption.", error.Message);
    }
}
