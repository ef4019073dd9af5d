/*
 * Tests sign-in, session lookup, sign-out and the owner dashboard through IOwnerAdminService. The
 * owner-admin repository's sign-in, session, sign-out and dashboard members are answered by
 * lambdas in this class. Sessions live in an in-memory dictionary keyed by whatever hash the
 * service passes to LoginAsync, so a test can check that the raw token is never the key. The
 * dashboard lambda totals invoices from the SQLite context and then calls the real repository's
 * trend method, so the trend assertions run real code over invoices the test inserts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Signing in and out with a session token, and the owner dashboard.
/// </summary>
public sealed class OwnerTests : IDisposable
{
    /// <summary>
    /// Keyed by the value the service passes as the token hash; each entry holds the signed-in user
    /// and its expiry, which the session lookup compares with the current UTC time.
    /// </summary>
    private readonly Dictionary<string, (AuthUserDto User, DateTime ExpiresAt)> _sessions = new();
    private readonly PosFixture _shop;

    public OwnerTests()
    {
        // xUnit builds a new instance for each test, so every test gets a fresh fixture, database
        // and empty session store.
        _shop = NewShop(configure: services =>
            // Sign-in runs dbo.usp_Auth_* and the dashboard totals dbo.usp_OwnerAdmin_GetDashboard,
            // stored procedures SQLite cannot run; the dashboard's trend is the real repository's.
            services.AddDouble<IOwnerAdminRepository, OwnerAdminRepository>((d, provider, inner) => d
                .Replace("LoginAsync", args => Task.FromResult(SignIn((LoginRequestDto)args[0]!, (string)args[1]!, (DateTime)args[2]!)))
                .Replace("GetSessionUserAsync", args => Task.FromResult(
                    _sessions.TryGetValue((string)args[0]!, out var session) && session.ExpiresAt > DateTime.UtcNow ? session.User : null))
                .Replace("LogoutAsync", args => Task.FromResult(_sessions.Remove((string)args[0]!)))
                .Replace("GetDashboardAsync", _ => Dashboard(provider.GetRequiredService<PosDbContext>(), inner))));
    }

    public void Dispose() => _shop.Dispose();

    /// <summary>
    /// One owner account, owner / secret-1; the session is stored under the token's hash.
    /// </summary>
    private LoginResultDto SignIn(LoginRequestDto request, string sessionTokenHash, DateTime expiresAt)
    {
        // Both name and password must match exactly; a mismatch returns a failure with no user and
        // leaves _sessions untouched.
        if (request.UserName != "owner" || request.Password != "secret-1")
            return new LoginResultDto { IsSuccess = false, Message = "Invalid user name or password." };
        var user = Owner(1);
        user.UserName = "owner";
        // Indexer assignment, so a repeated hash overwrites instead of throwing; the two logins in
        // the first test use different hashes and leave two entries.
        _sessions[sessionTokenHash] = (user, expiresAt);
        return new LoginResultDto { IsSuccess = true, Message = "Signed in.", User = user };
    }

    /// <summary>
    /// The procedure's totals, over every invoice as its SELECT reads them, then the real trend.
    /// </summary>
    private static async Task<OwnerDashboardDto> Dashboard(PosDbContext db, OwnerAdminRepository inner)
    {
        // Reads every invoice with no tenant or outlet filter, so the totals span all tenants;
        // only the trend is narrowed, by the real repository.
        var invoices = await db.Invoices.ToListAsync();
        var dashboard = new OwnerDashboardDto { TotalSales = invoices.Sum(invoice => invoice.GrandTotal), TotalOrders = invoices.Count };
        dashboard.Trend = await inner.GetDashboardTrendAsync();
        return dashboard;
    }

    /// <summary>
    /// Called with a null caller because sign-in and session lookup happen before any user is
    /// known.
    /// </summary>
    private Task<LoginResultDto> Login(string userName, string password)
        => _shop.As<IOwnerAdminService, LoginResultDto>(null, service => service.LoginAsync(new() { UserName = userName, Password = password }));

    private Task<AuthUserDto?> SessionUser(string token)
        => _shop.As<IOwnerAdminService, AuthUserDto?>(null, service => service.GetSessionUserAsync(token));

    [Fact]
    public async Task A_sign_in_gives_a_token_that_reads_its_user_until_sign_out()
    {
        var signedIn = await Login("owner", "secret-1");

        Assert.True(signedIn.IsSuccess);
        // The expiry must fall within the minute up to twelve hours from now, which allows for the
        // time between the service computing it and this check.
        Assert.InRange(signedIn.ExpiresAt, DateTime.UtcNow.AddHours(12).AddMinutes(-1), DateTime.UtcNow.AddHours(12));
        // The token given back must not be the stored key, so the service stores something derived
        // from it.
        Assert.DoesNotContain(signedIn.SessionToken, _sessions.Keys);
        Assert.Equal(("owner", 1), ((await SessionUser(signedIn.SessionToken))!.UserName, (await SessionUser(signedIn.SessionToken))!.ClientTenantId));
        // A second sign-in must give a different token.
        Assert.NotEqual(signedIn.SessionToken, (await Login("owner", "secret-1")).SessionToken);

        var refused = await Login("owner", "secret-2");
        // A refused sign-in carries an empty token, not null.
        Assert.Equal((false, string.Empty, "Invalid user name or password."), (refused.IsSuccess, refused.SessionToken, refused.Message));
        Assert.Null(await SessionUser("not-a-token"));
        Assert.Null(await SessionUser(" "));

        await _shop.As<IOwnerAdminService>(null, service => service.LogoutAsync(signedIn.SessionToken));
        Assert.Null(await SessionUser(signedIn.SessionToken));
        // After the first token signs out, only the second login's session is left.
        Assert.Single(_sessions);
    }

    [Fact]
    public async Task The_owner_dashboard_trends_five_days_of_the_tenants_revenue_and_bills()
    {
        var outlet = _shop.AddOutlet(1);
        var today = DateTime.UtcNow.Date;
        // Trace: today's 100 and 50 form the last point (150, 2), the invoice two days back gives
        // (30, 1), the one five days back falls outside the five-day window, and outlet 2's 500
        // belongs to tenant 2 and is left out.
        _shop.AddInvoice(outlet, today.AddHours(1), 100);
        _shop.AddInvoice(outlet, today.AddHours(2), 50);
        _shop.AddInvoice(outlet, today.AddDays(-2).AddHours(3), 30);
        _shop.AddInvoice(outlet, today.AddDays(-5).AddHours(3), 999);
        _shop.AddInvoice(_shop.AddOutlet(2), today.AddHours(1), 500);

        var dashboard = await _shop.As<IOwnerAdminService, OwnerDashboardDto>(Owner(1, outlet.Id), service => service.GetDashboardAsync());

        // Labels are abbreviated weekday names from four days ago through today, oldest first.
        Assert.Equal(Enumerable.Range(0, 5).Select(offset => today.AddDays(offset - 4).ToString("ddd")), dashboard.Trend.Select(point => point.Label));
        Assert.Equal([(0m, 0), (0m, 0), (30m, 1), (0m, 0), (150m, 2)], dashboard.Trend.Select(point => (point.Revenue, point.Usage)));
    }
}
