/*
 * Exercises the owner admin settings service for currency, credit policy, invoice and KOT series,
 * GST tax rules and receipt templates. It checks both how the service cleans the values it saves
 * and whom it lets make each call. Each test builds its own fixture. The repository methods backed
 * by procedures are swapped for lambdas that read and write this class's dictionary, list and
 * receipt field, so what one scope saves is seen by later scopes in the same test and can be
 * inspected directly. Currency and credit policy use the real repository, so reading a value back
 * from a new scope shows it reached the database.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Currency and credit policy are EF LINQ over AppSettings and run for
/// real on SQLite; invoice series, tax rules and receipt settings run procedures and use a double.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Series rows keyed by outlet id, so an outlet holds at most one.
    /// </summary>
    private readonly Dictionary<int, InvoiceSeriesSettingsDto> _series = new();
    /// <summary>
    /// Each tax rule is tagged with the tenant that saved it, or null when a super admin saved it.
    /// </summary>
    private readonly List<(int? Tenant, TaxRuleDto Rule)> _taxRules = new();
    private ReceiptTemplateSettingsDto? _receipt;
    private readonly PosFixture _fixture;
    /// <summary>
    /// One id counter is shared by series and tax rules, so ids never repeat across the two.
    /// </summary>
    private int _nextId;

    public SettingsTests()
    {
        // usp_OwnerAdmin_*InvoiceSeriesSettings, *TaxRule(s) and *ReceiptTemplateSettings cannot run on
        // SQLite; the fields above stand in for their tables.
        _fixture = new PosFixture(services => services.AddCallerDouble<IOwnerAdminRepository, OwnerAdminRepository>((repository, caller) => repository
            .Replace("SaveInvoiceSeriesSettingsAsync", args => Done(SaveSeries((InvoiceSeriesSettingsUpsertDto)args[0]!)))
            .Replace("GetInvoiceSeriesSettingsAsync", _ => Done(_series.Values.OrderBy(series => series.OutletId).ToList()))
            .Replace("SaveTaxRuleAsync", args => Done(SaveTaxRule((TaxRuleUpsertDto)args[0]!, caller.IsSuperAdmin ? null : caller.ClientTenantId)))
            .Replace("GetTaxRulesAsync", args => Done(_taxRules.Where(item => args[0] is null || item.Tenant == (int?)args[0]).Select(item => item.Rule).ToList()))
            .Replace("DeleteTaxRuleAsync", args => Task.FromResult(_taxRules.RemoveAll(item => item.Rule.Id == (int)args[0]! && (caller.IsSuperAdmin || item.Tenant == caller.ClientTenantId))))
            .Replace("SaveReceiptTemplateSettingsAsync", args => Done(_receipt = (ReceiptTemplateSettingsDto)args[0]!))
            .Replace("GetReceiptTemplateSettingsAsync", _ => Done(_receipt))));
    }

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// An outlet keeps one series row, updated whatever Id is sent.
    /// </summary>
    private InvoiceSeriesSettingsDto SaveSeries(InvoiceSeriesSettingsUpsertDto request)
    {
        // An id is issued only the first time an outlet is saved. Later saves overwrite the fields
        // of the same object.
        var series = _series.GetValueOrDefault(request.OutletId) ?? new InvoiceSeriesSettingsDto { Id = ++_nextId, OutletId = request.OutletId };
        (series.InvoicePrefix, series.InvoiceDateToken, series.NextInvoiceNumber, series.InvoicePadding) = (request.InvoicePrefix, request.InvoiceDateToken, request.NextInvoiceNumber, request.InvoicePadding);
        (series.KotPrefix, series.KotDateToken, series.NextKotNumber, series.KotPadding) = (request.KotPrefix, request.KotDateToken, request.NextKotNumber, request.KotPadding);
        (series.ResetFrequency, series.IsActive) = (request.ResetFrequency, request.IsActive);
        // The object stored under the outlet is the one returned, so an earlier result reflects
        // later saves for that outlet.
        return _series[request.OutletId] = series;
    }

    private TaxRuleDto SaveTaxRule(TaxRuleUpsertDto request, int? tenant)
    {
        // Every save adds a new rule with a fresh id. Nothing is matched by id or name, so saving
        // the same rule twice lists it twice.
        var rule = new TaxRuleDto { Id = ++_nextId, Name = request.Name, GstType = request.GstType, GstPercent = request.GstPercent, CessPercent = request.CessPercent, IsDefault = request.IsDefault, IsActive = request.IsActive };
        _taxRules.Add((tenant, rule));
        return rule;
    }

    [Fact]
    public async Task Currency_is_stored_by_its_code_and_an_unknown_code_falls_back_to_rupees()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        // Before anything is saved, the currency reads as INR.
        Assert.Equal("INR", (await admin.GetCurrencySettingsAsync()).CurrencyCode);

        // The leading space and lower case are cleaned to USD, and the symbol and name are filled
        // in from the code.
        var dollars = await admin.SaveCurrencySettingsAsync(new() { CurrencyCode = " usd" });
        using (var next = _fixture.CreateScope(Owner(1)))
            Assert.Equal("USD", (await next.Get<IOwnerAdminService>().GetCurrencySettingsAsync()).CurrencyCode);
        Assert.Equal(("USD", "$", "US Dollar"), (dollars.CurrencyCode, dollars.CurrencySymbol, dollars.CurrencyName));
        // An unknown code is saved as rupees rather than refused.
        Assert.Equal("Indian Rupee", (await admin.SaveCurrencySettingsAsync(new() { CurrencyCode = "XYZ" })).CurrencyName);

        // A staff user holding only pos.billing may not change the currency.
        using var cashier = _fixture.CreateScope(Staff(1, "pos.billing"));
        await Refused(() => cashier.Get<IOwnerAdminService>().SaveCurrencySettingsAsync(new() { CurrencyCode = "EUR" }), "You do not have permission to manage currency settings.");
    }

    [Fact]
    public async Task Credit_policy_is_saved_and_read_back_with_its_defaults_and_limits()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        var unset = await admin.GetCreditPolicySettingsAsync();
        // Defaults before anything is saved: customer mobile and approval are required, a reason
        // is not, and there is no credit cap.
        Assert.Equal((true, true, false, 0m), (unset.RequireCustomerMobile, unset.RequireApproval, unset.RequireReason, unset.MaxCreditAmount));

        // The negative cap of −50 is stored as 0, as the read-back shows.
        await admin.SaveCreditPolicySettingsAsync(new()
        {
            MaxCreditAmount = -50, DefaultDueDays = 15, MaxCreditBalancePerCustomer = 2500.5m, CreditUtilizationThreshold = 0.8m, MaxCreditInvoicesPerCustomer = 3,
            PlanExpiryWarningDays = 7, RequireCustomerMobile = true, RequireApproval = false, RequireReason = true
        });

        using var next = _fixture.CreateScope(Owner(1));
        var read = await next.Get<IOwnerAdminService>().GetCreditPolicySettingsAsync();
        Assert.Equal((0m, 15, 2500.5m, 0.8m, 3, 7), (read.MaxCreditAmount, read.DefaultDueDays, read.MaxCreditBalancePerCustomer, read.CreditUtilizationThreshold, read.MaxCreditInvoicesPerCustomer, read.PlanExpiryWarningDays));
        Assert.Equal((true, false, true), (read.RequireCustomerMobile, read.RequireApproval, read.RequireReason));
        using var cashier = _fixture.CreateScope(Staff(1, "pos.billing"));
        // A billing-only staff user is refused even with an empty request.
        await Refused(() => cashier.Get<IOwnerAdminService>().SaveCreditPolicySettingsAsync(new()), "You do not have permission to manage credit policy.");
    }

    [Fact]
    public async Task Invoice_series_are_cleaned_per_outlet_and_listed()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        // Outlet 2 is saved with values that are out of range or unknown, to show each cleaning
        // rule.
        await admin.SaveInvoiceSeriesSettingsAsync(new()
        {
            OutletId = 2, InvoicePrefix = " inv/blr ", InvoiceDateToken = "yyMM", NextInvoiceNumber = 0, InvoicePadding = 40,
            KotPrefix = "", KotDateToken = "week", NextKotNumber = 7, KotPadding = 0, ResetFrequency = "Hourly"
        });
        await admin.SaveInvoiceSeriesSettingsAsync(new() { OutletId = 1, InvoicePrefix = "MYS", NextInvoiceNumber = 120, InvoicePadding = 4, KotPrefix = "K", NextKotNumber = 9, KotPadding = 2, ResetFrequency = "Monthly" });

        var list = await admin.GetInvoiceSeriesSettingsAsync();

        // Outlet 1 comes first. Outlet 2's prefix is trimmed, upper-cased and loses its slash, and
        // a next number of 0 becomes 1. Its padding of 40 is capped at 18, and the unknown reset
        // frequency becomes Never.
        Assert.Equal([("MYS", 120L, 4, "Monthly"), ("INVBLR", 1L, 18, "Never")], list.Select(series => (series.InvoicePrefix, series.NextInvoiceNumber, series.InvoicePadding, series.ResetFrequency)));
        // The date token yyMM is kept and the empty KOT prefix becomes KOT. The unknown token week
        // is dropped, and a KOT padding of 0 is raised to 1.
        Assert.Equal(("yyMM", "KOT", "", 1), (list[1].InvoiceDateToken, list[1].KotPrefix, list[1].KotDateToken, list[1].KotPadding));
        // 12345 has five digits, more than a padding of 4 can hold.
        await Refused(() => admin.SaveInvoiceSeriesSettingsAsync(new() { OutletId = 1, NextInvoiceNumber = 12345, InvoicePadding = 4, KotPadding = 4 }),
            "Next invoice number 12345 exceeds the configured invoice padding of 4. Increase invoice padding or reset the next invoice number before saving.");
    }

    [Theory]
    [InlineData("Owner", "", true)]
    [InlineData("CASHIER", "finance.series.manage", true)]
    [InlineData("CASHIER", "configuration.manage", false)]
    public async Task Series_settings_are_for_owners_and_finance_series_managers(string roleCode, string permission, bool allowed)
    {
        // The role code is overridden after the user is built, so the Owner case holds no
        // permission at all and is allowed by role alone.
        var user = Staff(1, permission);
        user.RoleCode = roleCode;
        using var scope = _fixture.CreateScope(user);
        var admin = scope.Get<IOwnerAdminService>();

        if (allowed)
            Assert.Equal(3, (await admin.SaveInvoiceSeriesSettingsAsync(new() { OutletId = 3, NextInvoiceNumber = 5, InvoicePadding = 4, NextKotNumber = 1, KotPadding = 3 })).OutletId);
        else
            await Refused(() => admin.GetInvoiceSeriesSettingsAsync(), "You do not have permission to view invoice and KOT series settings.");
        // An allowed save leaves exactly one series row, and the refused read leaves none.
        Assert.Equal(allowed ? 1 : 0, _series.Count);
    }

    [Fact]
    public async Task Tax_rules_are_normalised_saved_listed_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        // The name is trimmed and the GST type upper-cased.
        var standard = await admin.SaveTaxRuleAsync(new() { Name = " GST 18 ", GstType = "igst", GstPercent = 18, IsDefault = true, IsActive = true });
        var luxury = await admin.SaveTaxRuleAsync(new() { Name = "Luxury", GstType = "sales tax", GstPercent = 128, CessPercent = -5, IsActive = true });

        Assert.Equal(("GST 18", "IGST"), (standard.Name, standard.GstType));
        // The unrecognised GST type falls back to CGST + SGST, the rate of 128 is capped at 100,
        // and the negative cess is raised to 0.
        Assert.Equal(("CGST + SGST", 100m, 0m), (luxury.GstType, luxury.GstPercent, luxury.CessPercent));
        Assert.Equal(["GST 18", "Luxury"], (await admin.GetTaxRulesAsync()).Select(rule => rule.Name));
        await admin.DeleteTaxRuleAsync(luxury.Id);
        // Deleting Luxury leaves only the standard rule.
        Assert.Equal([standard.Id], (await admin.GetTaxRulesAsync()).Select(rule => rule.Id));
        // A name of only whitespace counts as missing.
        await Refused(() => admin.SaveTaxRuleAsync(new() { Name = " ", GstPercent = 5 }), "Tax rule name is required.");
    }

    [Fact]
    public async Task Tax_rules_are_read_for_the_callers_tenant_unless_a_super_admin_names_one()
    {
        using (var other = _fixture.CreateScope(Owner(2)))
            await other.Get<IOwnerAdminService>().SaveTaxRuleAsync(new() { Name = "Tenant two", GstPercent = 5 });
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        await admin.SaveTaxRuleAsync(new() { Name = "Tenant one", GstPercent = 12 });
        using var platform = _fixture.CreateScope(SuperAdmin());

        // An owner's tenant id argument is ignored, so tenant 1 still sees only its own rule.
        Assert.Equal(["Tenant one"], (await admin.GetTaxRulesAsync(clientTenantId: 2)).Select(rule => rule.Name));
        // A super admin can name tenant 2 and gets that tenant's rule.
        Assert.Equal(["Tenant two"], (await platform.Get<IOwnerAdminService>().GetTaxRulesAsync(clientTenantId: 2)).Select(rule => rule.Name));
        using var storeKeeper = _fixture.CreateScope(Staff(1, "grn.receive"));
        // A staff user with only grn.receive may read the tenant's rules but may not add one.
        Assert.Single(await storeKeeper.Get<IOwnerAdminService>().GetTaxRulesAsync());
        await Refused(() => storeKeeper.Get<IOwnerAdminService>().SaveTaxRuleAsync(new() { Name = "Mine", GstPercent = 5 }), "You do not have permission to manage GST tax rules.");
    }

    [Fact]
    public async Task Receipt_settings_fill_their_defaults_and_take_a_known_paper_format()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();
        // Blank and padded fields are sent to show which get defaults and which are kept as given.
        await admin.SaveReceiptTemplateSettingsAsync(new() { BusinessName = " ", AddressLine1 = " 12 MG Road ", TaxNumberLabel = "", FooterText = "", DefaultPaperProfile = "a4", ShowOutletName = true });

        var read = await admin.GetReceiptTemplateSettingsAsync();

        // The blank business name and footer get default text, and the empty tax label becomes
        // GSTIN. The address is trimmed, and a4 is matched to A4.
        Assert.Equal(("GaldaNo", "12 MG Road", "GSTIN", "Thank you, visit again.", "A4", true), (read.BusinessName, read.AddressLine1, read.TaxNumberLabel, read.FooterText, read.DefaultPaperProfile, read.ShowOutletName));
        // With no paper format given, Thermal80 is chosen.
        Assert.Equal("Thermal80", (await admin.SaveReceiptTemplateSettingsAsync(new() { BusinessName = "Cafe" })).DefaultPaperProfile);
        // An unknown paper format is refused rather than defaulted.
        await Refused(() => admin.SaveReceiptTemplateSettingsAsync(new() { BusinessName = "Cafe", DefaultPaperProfile = "Roll99" }), "Choose a valid receipt paper format.");
    }
}
