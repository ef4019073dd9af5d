/*
 * Tests client management, subscription plans and changes, subscription events and alerts,
 * platform fleet counts and the client tax profile through IOwnerAdminService. The repository
 * members for these are answered by lambdas over this class's lists and dictionary, built per
 * caller so each lambda sees the scope's current user. The local Tenant function decides which
 * tenant a call targets. The tests check what the service validates, normalises and refuses before
 * the repository is reached. The last test builds its own fixture with no replaced members and
 * relies on the real repository refusing or narrowing before it runs SQL.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Clients, their subscriptions and their tax profile.
/// </summary>
public sealed class PlatformTests : IDisposable
{
    /// <summary>
    /// Clients in save order; each client's Id is its position plus one.
    /// </summary>
    private readonly List<ClientTenantDto> _clients = new();
    /// <summary>
    /// Latest subscription per tenant id; each change overwrites the entry.
    /// </summary>
    private readonly Dictionary<int, TenantSubscriptionDto> _subscriptions = new();
    /// <summary>
    /// Ids count up from 1, so ordering by id descending lists the newest event first.
    /// </summary>
    private readonly List<SubscriptionEventDto> _events = new();
    /// <summary>
    /// Tests add alerts here directly; marking an alert read sets ReadAt on the list's own object.
    /// </summary>
    private readonly List<SubscriptionAlertDto> _alerts = new();
    private readonly PosFixture _fixture;

    public PlatformTests()
    {
        // Clients, plans, subscriptions and the tax profile run usp_SuperAdmin_* procedures or T-SQL
        // over dbo.ClientTenants and dbo.TenantSubscription*, which SQLite cannot run; the fields
        // above stand in for those tables. The tenant is chosen as the real members choose it.
        _fixture = new PosFixture(services => services.AddCallerDouble<IOwnerAdminRepository, OwnerAdminRepository>((repository, caller) =>
        {
            // A super admin's requested tenant is used as given and must not be null, while any
            // other caller always gets their own tenant, whatever id was asked for.
            int Tenant(object? requested) => caller.IsSuperAdmin ? (int)requested! : caller.ClientTenantId!.Value;
            // GetSubscriptionAsync throws when the tenant has no subscription, alerts list unread
            // first and then newest, and marking an alert read touches only the caller's tenant
            // unless the caller is a super admin, keeping any existing ReadAt through ??=.
            repository
                .Replace("SaveClientAsync", args => Done(SaveClient((ClientTenantUpsertDto)args[0]!)))
                .Replace("GetClientsAsync", _ => Done(_clients.ToList()))
                .Replace("GetPlatformFleetAsync", _ => Done(Fleet()))
                .Replace("GetSubscriptionPlansAsync", _ => Done(new List<SubscriptionPlanDto>
                {
                    new() { Code = "STARTER", Name = "Starter", MaxOutlets = 1, MaxUsers = 5, IsActive = true, DisplayOrder = 1 },
                    new() { Code = "GROWTH", Name = "Growth", MaxOutlets = 5, MaxUsers = 25, IsActive = true, DisplayOrder = 2 }
                }))
                .Replace("GetSubscriptionAsync", args => Done(_subscriptions.GetValueOrDefault(Tenant(args[0])) ?? throw new BusinessRuleException("No subscription exists for this client.")))
                .Replace("ChangeSubscriptionAsync", args => Done(ApplyChange((SubscriptionChangeDto)args[0]!, caller.DisplayName ?? "")))
                .Replace("GetSubscriptionEventsAsync", args => Done(_events.Where(item => item.ClientTenantId == Tenant(args[0])).OrderByDescending(item => item.Id).ToList()))
                .Replace("GetSubscriptionAlertsAsync", args => Done(_alerts.Where(item => item.ClientTenantId == Tenant(args[0])).OrderBy(item => item.ReadAt is not null).ThenByDescending(item => item.Id).ToList()))
                .Replace("MarkSubscriptionAlertReadAsync", args => Task.FromResult(_alerts.Where(item => item.Id == (long)args[0]! && (caller.IsSuperAdmin || item.ClientTenantId == caller.ClientTenantId))
                    .Select(item => item.ReadAt ??= DateTime.UtcNow).ToList()))
                .Replace("GetClientTaxProfileAsync", args => Done(TaxProfile(caller.IsSuperAdmin ? (int?)args[0] : caller.ClientTenantId)));
        }));
    }

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// Stores the request as it arrives, so the trimming, upper-casing and GST defaults the tests
    /// assert must come from the service; duplicate codes are not checked here.
    /// </summary>
    private ClientTenantDto SaveClient(ClientTenantUpsertDto request)
    {
        var client = new ClientTenantDto
        {
            Id = _clients.Count + 1, Code = request.Code, Name = request.Name, LegalName = request.LegalName, IsActive = request.IsActive, IsGstRegistered = request.IsGstRegistered,
            Gstin = request.Gstin, RequireHsnForGstBilling = request.RequireHsnForGstBilling, BusinessProfileCode = request.BusinessProfileCode, OwnerUserName = request.OwnerUserName
        };
        _clients.Add(client);
        return client;
    }

    /// <summary>
    /// Each client counts under its subscription; one with none counts as inactive.
    /// </summary>
    private PlatformFleetDashboardDto Fleet()
    {
        // One status per client, null when the client has no subscription.
        var statuses = _clients.Select(client => _subscriptions.GetValueOrDefault(client.Id)?.Status).ToList();
        // Trial counts as trial and Active as paid; null, Suspended, Cancelled and Expired count
        // as inactive, and any other status counts in none of these. Example: ACME Active and
        // KIOSK with none gives paid 1 and inactive 1.
        return new()
        {
            ClientCount = _clients.Count, ActiveClientCount = _clients.Count(client => client.IsActive), TrialClientCount = statuses.Count(status => status == "Trial"),
            PaidClientCount = statuses.Count(status => status == "Active"), InactiveSubscriptionCount = statuses.Count(status => status is null or "Suspended" or "Cancelled" or "Expired")
        };
    }

    /// <summary>
    /// The event is Created for a first subscription, StatusChanged when the status differs and
    /// PlanUpdated otherwise.
    /// </summary>
    private TenantSubscriptionDto ApplyChange(SubscriptionChangeDto request, string actor)
    {
        // A tenant id is required; null would throw on .Value.
        var tenant = request.ClientTenantId!.Value;
        // An empty from status means no earlier subscription, which selects the Created event.
        var from = _subscriptions.GetValueOrDefault(tenant)?.Status ?? "";
        // Replaces the whole subscription; the reason is kept as CancellationReason only when the
        // new status is Cancelled.
        var subscription = _subscriptions[tenant] = new TenantSubscriptionDto
        {
            ClientTenantId = tenant, PlanCode = request.PlanCode, Status = request.Status!, BillingCycle = request.BillingCycle, Currency = request.Currency,
            CancellationReason = request.Status == "Cancelled" ? request.Reason : ""
        };
        // Example from the subscription test: Active first gives Created from empty, then
        // Suspended gives StatusChanged from Active with reason Unpaid.
        _events.Add(new()
        {
            Id = _events.Count + 1, ClientTenantId = tenant, FromStatus = from, ToStatus = subscription.Status, PlanCode = request.PlanCode, Reason = request.Reason, ActorName = actor,
            EventType = from == "" ? "Created" : from != subscription.Status ? "StatusChanged" : "PlanUpdated"
        });
        return subscription;
    }

    /// <summary>
    /// A null tenant matches no client, so the profile is null.
    /// </summary>
    private ClientTaxProfileDto? TaxProfile(int? tenant) => _clients.Where(client => client.Id == tenant).Select(client => new ClientTaxProfileDto
    {
        ClientTenantId = client.Id, Name = client.Name, LegalName = client.LegalName, IsGstRegistered = client.IsGstRegistered, Gstin = client.Gstin, RequireHsnForGstBilling = client.RequireHsnForGstBilling
    }).SingleOrDefault();

    /// <summary>
    /// A valid request whose owner user name comes from the code, so ACME gives acme.owner; more
    /// lets a test alter fields before it is returned.
    /// </summary>
    private static ClientTenantUpsertDto Client(string code, string name, Action<ClientTenantUpsertDto>? more = null)
    {
        var client = new ClientTenantUpsertDto
        {
            Code = code, Name = name, Country = "India", State = "Karnataka", City = "Bengaluru", OwnerUserName = $"{code.ToLowerInvariant()}.owner", OwnerDisplayName = "Owner",
            OwnerPassword = "secret123", IsActive = true
        };
        more?.Invoke(client);
        return client;
    }

    /// <summary>
    /// Monthly billing for the given tenant, plan and status; more sets further fields such as
    /// currency, reason or dates.
    /// </summary>
    private static SubscriptionChangeDto Change(int tenant, string plan, string status, Action<SubscriptionChangeDto>? more = null)
    {
        var change = new SubscriptionChangeDto { ClientTenantId = tenant, PlanCode = plan, Status = status, BillingCycle = "Monthly" };
        more?.Invoke(change);
        return change;
    }

    [Fact]
    public async Task Clients_are_saved_with_their_gst_details_listed_and_counted_on_the_fleet_dashboard()
    {
        // Client saves and the fleet both need a super admin caller.
        using var scope = _fixture.CreateScope(SuperAdmin());
        var admin = scope.Get<IOwnerAdminService>();
        // A padded name and a lower-case, padded GSTIN exercise normalisation.
        var acme = await admin.SaveClientAsync(Client("ACME", " Acme Foods ", client => (client.IsGstRegistered, client.Gstin, client.BusinessProfileCode) = (true, " 29abcde1234f1z5 ", "bakery")));
        // KIOSK is not GST-registered, has an unknown profile code and is inactive.
        var kiosk = await admin.SaveClientAsync(Client("KIOSK", "Kiosk", client => (client.Gstin, client.RequireHsnForGstBilling, client.BusinessProfileCode, client.IsActive) = ("29ABCDE1234F1Z5", true, "casino", false)));
        await admin.ChangeSubscriptionAsync(Change(acme.Id, "GROWTH", "Active"));

        // GSTIN trimmed and upper-cased, the legal name, not given, taken from the trimmed name,
        // and the profile code upper-cased.
        Assert.Equal(("29ABCDE1234F1Z5", "Acme Foods", "BAKERY"), (acme.Gstin, acme.LegalName, acme.BusinessProfileCode));
        // Without GST registration the GSTIN is cleared and HSN turned off, and an unknown profile
        // code becomes GENERAL_RETAIL.
        Assert.Equal(("", false, "GENERAL_RETAIL"), (kiosk.Gstin, kiosk.RequireHsnForGstBilling, kiosk.BusinessProfileCode));
        Assert.Equal(["ACME", "KIOSK"], (await admin.GetClientsAsync()).Select(client => client.Code));
        var fleet = await admin.GetPlatformFleetAsync();
        // Two clients, one active; ACME counts as paid and KIOSK as inactive because it has no
        // subscription.
        Assert.Equal((2, 1, 1, 1), (fleet.ClientCount, fleet.ActiveClientCount, fleet.PaidClientCount, fleet.InactiveSubscriptionCount));
        await Refused(() => admin.SaveClientAsync(Client("CAFE", "Cafe", client => client.OwnerPassword = "short")), "Owner Admin password must be at least 8 characters.");
    }

    [Fact]
    public async Task A_client_needs_a_full_gstin_an_owner_password_and_gst_rights_to_change_gst()
    {
        using var scope = _fixture.CreateScope(SuperAdmin());
        var admin = scope.Get<IOwnerAdminService>();
        // Each refusal is checked in turn; the empty _clients at the end shows none reached the
        // repository.
        await Refused(() => admin.SaveClientAsync(Client("ACME", "Acme", client => (client.IsGstRegistered, client.Gstin) = (true, "29ABC"))), "GSTIN must be 15 characters.");
        await Refused(() => admin.SaveClientAsync(Client("ACME", "Acme", client => client.OwnerPassword = " ")), "Set an initial password for the Owner Admin.");
        await Refused(() => admin.SaveClientAsync(Client("ACME", "Acme", client => client.OwnerUserName = "")), "Enter the Owner Admin login username.");
        // Staff with configuration.manage but not the right to change GST; even a GSTIN without
        // registration is refused.
        using var clerk = _fixture.CreateScope(Staff(1, "configuration.manage"));
        await Refused(() => clerk.Get<IOwnerAdminService>().SaveClientAsync(Client("ACME", "Acme", client => client.Gstin = "29ABCDE1234F1Z5")), "You do not have permission to update client GST registration.");
        Assert.Empty(_clients);
    }

    [Fact]
    public async Task A_subscription_is_changed_by_the_platform_and_read_with_its_events_and_alerts_by_the_owner()
    {
        using (var platform = _fixture.CreateScope(SuperAdmin()))
        {
            var admin = platform.Get<IOwnerAdminService>();
            Assert.Equal(["STARTER", "GROWTH"], (await admin.GetSubscriptionPlansAsync()).Select(plan => plan.Code));
            // Plan code trimmed and upper-cased, status cased as Active, and a blank currency
            // defaulted to INR.
            var active = await admin.ChangeSubscriptionAsync(Change(4, " growth ", "active", change => change.Currency = " "));
            Assert.Equal(("GROWTH", "Active", "INR"), (active.PlanCode, active.Status, active.Currency));
            // Suspending needs the reason given here; the currency is upper-cased.
            var suspended = await admin.ChangeSubscriptionAsync(Change(4, "GROWTH", "Suspended", change => (change.Currency, change.Reason) = ("usd", "Unpaid")));
            Assert.Equal(("Suspended", "USD"), (suspended.Status, suspended.Currency));
            // Cancelling without a reason is refused, so the suspended subscription stays.
            await Refused(() => admin.ChangeSubscriptionAsync(Change(4, "GROWTH", "Cancelled")), "Enter an audit reason for suspension or cancellation.");
        }
        // Alerts 1 and 2 belong to tenant 4, alert 3 to tenant 5.
        _alerts.AddRange([new() { Id = 1, ClientTenantId = 4, Title = "Payment due" }, new() { Id = 2, ClientTenantId = 4, Title = "Suspended" }, new() { Id = 3, ClientTenantId = 5, Title = "Other" }]);

        using var scope = _fixture.CreateScope(Owner(4));
        var owner = scope.Get<IOwnerAdminService>();
        await owner.MarkSubscriptionAlertReadAsync(2);
        // Alert 3 belongs to tenant 5, so marking it changes nothing and does not throw.
        await owner.MarkSubscriptionAlertReadAsync(3);

        // With no tenant argument an owner reads their own subscription.
        Assert.Equal("Suspended", (await owner.GetSubscriptionAsync()).Status);
        Assert.Equal([("StatusChanged", "Unpaid"), ("Created", "")], (await owner.GetSubscriptionEventsAsync(4)).Select(item => (item.EventType, item.Reason)));
        // Unread alert 1 sorts before the read alert 2.
        Assert.Equal([(1L, false), (2L, true)], (await owner.GetSubscriptionAlertsAsync()).Select(alert => (alert.Id, alert.ReadAt is not null)));
        // Tenant 5's alert is still unread.
        Assert.Null(_alerts[2].ReadAt);
    }

    /// <summary>
    /// Rows: an unknown status; a lower-case cycle, so cycle names must match exactly; a currency
    /// longer than three letters; zero days, making the end equal the start; and a past-due status
    /// with no grace deadline.
    /// </summary>
    [Theory]
    [InlineData("Paused", "Monthly", "INR", null, "Choose a valid subscription status.")]
    [InlineData("Active", "monthly", "INR", null, "Choose Trial, Monthly, Quarterly, Annual, or Custom billing.")]
    [InlineData("Active", "Annual", "RUPEE", null, "Currency must be a three-letter ISO code.")]
    [InlineData("Active", "Annual", "INR", 0, "Subscription end must be after its start.")]
    [InlineData("PastDue", "Quarterly", "INR", 30, "Set the grace deadline for a past-due or grace-period subscription.")]
    public async Task A_subscription_change_needs_a_known_status_cycle_and_currency_and_consistent_dates(string status, string cycle, string currency, int? endsAfterDays, string message)
    {
        using var scope = _fixture.CreateScope(SuperAdmin());
        // EndsAt is this start plus endsAfterDays, or plus 365 days when the row gives null.
        var start = new DateTime(2025, 4, 1);
        var change = Change(4, "GROWTH", status, change => (change.BillingCycle, change.Currency, change.StartsAt, change.EndsAt) = (cycle, currency, start, start.AddDays(endsAfterDays ?? 365)));

        await Refused(() => scope.Get<IOwnerAdminService>().ChangeSubscriptionAsync(change), message);
        // Nothing reached the repository.
        Assert.Empty(_subscriptions);
    }

    [Fact]
    public async Task An_owner_reads_only_their_own_subscription_and_cannot_change_it()
    {
        using var scope = _fixture.CreateScope(Owner(4));
        var owner = scope.Get<IOwnerAdminService>();

        // Reads naming tenant 5 are refused for the owner of tenant 4, and a change is refused
        // even for the owner's own tenant.
        var denied = new (Func<Task> Call, string Message)[]
        {
            (() => owner.GetSubscriptionAsync(5), "You can view only your own tenant subscription."),
            (() => owner.GetSubscriptionEventsAsync(5), "You can view only your own tenant subscription history."),
            (() => owner.GetSubscriptionAlertsAsync(5), "You can view only your own tenant subscription alerts."),
            (() => owner.ChangeSubscriptionAsync(Change(4, "GROWTH", "Active")), "Only Super Admin can change a tenant subscription.")
        };
        // These refusals raise UnauthorizedAccessException, not BusinessRuleException.
        foreach (var (call, message) in denied)
            Assert.Equal(message, (await Assert.ThrowsAsync<UnauthorizedAccessException>(call)).Message);
        Assert.Empty(_subscriptions);
    }

    [Fact]
    public async Task The_tax_profile_is_the_callers_own_client_whatever_tenant_is_asked_for()
    {
        using (var platform = _fixture.CreateScope(SuperAdmin()))
        {
            var admin = platform.Get<IOwnerAdminService>();
            await admin.SaveClientAsync(Client("ACME", "Acme", client => (client.LegalName, client.IsGstRegistered, client.Gstin, client.RequireHsnForGstBilling) = (" Acme Foods Pvt Ltd ", true, "29abcde1234f1z5", true)));
            await admin.SaveClientAsync(Client("KIOSK", "Kiosk"));
        }
        using var scope = _fixture.CreateScope(Owner(1));

        // Asks for tenant 2, KIOSK, but gets client 1, the owner's own.
        var profile = await scope.Get<IOwnerAdminService>().GetClientTaxProfileAsync(clientTenantId: 2);

        // Legal name trimmed and GSTIN upper-cased on save.
        Assert.Equal((1, "Acme Foods Pvt Ltd", "29ABCDE1234F1Z5", true, true), (profile.ClientTenantId, profile.LegalName, profile.Gstin, profile.IsGstRegistered, profile.RequireHsnForGstBilling));
    }

    [Fact]
    public async Task Platform_members_refuse_or_narrow_their_caller_before_any_sql_runs()
    {
        // No double here: each of these answers from the real repository before it builds a command.
        using var fixture = new PosFixture();
        // An owner of tenant 4, an owner with no tenant, and a super admin.
        using var owner = fixture.CreateScope(Owner(4));
        using var tenantless = fixture.CreateScope(Owner(null));
        using var platform = fixture.CreateScope(SuperAdmin());

        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => owner.Get<IOwnerAdminService>().SaveClientAsync(Client("ACME", "Acme")));
        Assert.Equal("Only Super Admin can manage clients.", refused.Message);
        refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => owner.Get<IOwnerAdminService>().GetPlatformFleetAsync());
        Assert.Equal("Only Super Admin can view the platform fleet.", refused.Message);
        // A caller with no tenant is refused before any tenant is looked up.
        await Refused(() => tenantless.Get<IOwnerAdminService>().GetSubscriptionEventsAsync(), "Your login is not linked to a tenant.");
        // A super admin must name a client for a subscription.
        await Refused(() => platform.Get<IOwnerAdminService>().GetSubscriptionAsync(), "Choose a client to view its subscription.");
        // A super admin with no client chosen gets a null tax profile instead of an error.
        Assert.Null(await platform.Get<IOwnerAdminService>().GetClientTaxProfileAsync());
    }
}
