/*
 * Builds a per-test shop on the program's service container through PosFixture, with doubles for
 * the repository members that rely on SQL Server-only features. All of those doubles answer from
 * one ShopSql instance shared by the whole fixture. Tests seed rows with Add and its helpers, each
 * of which opens its own scope, saves and returns the entity with its generated keys, so later
 * calls see committed data. Requests then run through As, which resolves a service in a fresh
 * scope bound to the given caller, while Read inspects the database in a scope with no caller.
 * Owner and Staff build caller DTOs, and Fails checks both the exception type and its exact
 * message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;

namespace POS.Tests;

/// <summary>
/// What the doubled SQL Server members answer in one test: the outlet series, the client's tax
/// profile and the tenant's enabled features.
/// </summary>
public sealed class ShopSql
{
    /// <summary>
    /// Counter per series key such as "KOT-3". A missing key counts as 0, so the first call for a
    /// key yields 1.
    /// </summary>
    private readonly Dictionary<string, int> _series = new();

    /// <summary>
    /// Returned as RequireHsnForGstBilling by the tax profile double. It is false unless a test
    /// sets it.
    /// </summary>
    public bool RequireHsn { get; set; }
    /// <summary>
    /// Feature codes that the feature double reports as enabled for any positive tenant id. It
    /// starts empty, so such tenants see every feature off by default.
    /// </summary>
    public HashSet<string> EnabledFeatures { get; } = new();

    /// <summary>
    /// Each outlet's series counts up from 1, as dbo.usp_OwnerAdmin_GetNextSeriesNumber does.
    /// </summary>
    public string Next(string seriesType, int outletId)
    {
        // The lock makes the read-increment-write on the shared dictionary atomic, so two
        // overlapping calls never get the same number.
        lock (_series)
        {
            var key = $"{seriesType}-{outletId}";
            _series[key] = _series.GetValueOrDefault(key) + 1;
            // Example: the first Next("KOT", 3) returns "KOT-3-0001" and the second returns
            // "KOT-3-0002". The 0000 format pads to at least four digits, so the 10000th call
            // gives "KOT-3-10000".
            return $"{key}-{_series[key]:0000}";
        }
    }
}

/// <summary>
/// The shop the job tests work in: the program's container on SQLite, with the members that run
/// T-SQL doubled, and seed data written straight to the database.
/// </summary>
public static class ShopData
{
    /// <summary>
    /// Every doubled member reads and writes the same ShopSql. A test that passes one in can set
    /// its tax and feature answers; otherwise each shop gets its own, and every series starts at 1.
    /// </summary>
    public static PosFixture NewShop(ShopSql? sql = null, Action<IServiceCollection>? configure = null)
    {
        sql ??= new ShopSql();
        return new PosFixture(services =>
        {
            // Doubles only for members that run stored procedures or T-SQL, which SQLite cannot
            // run: series numbers, the tax profile, feature switches and the SQL Server LIKE
            // pattern that finds the last generated barcode.
            services.AddDouble<IInvoiceRepository, InvoiceRepository>(d => d
                .Replace("GetNextInvoiceNumberAsync", args => Task.FromResult(sql.Next("INV", (int)args[0]!))));
            // KOT tokens use the same counter under the "KOT" key, so invoice numbers and KOT
            // tokens count independently for each outlet.
            services.AddDouble<ITableOrderRepository, TableOrderRepository>(d => d
                .Replace("GetNextKotNumberAsync", args => Task.FromResult(sql.Next("KOT", (int)args[0]!))));
            // A tenant argument that is not an int, or is not positive, is treated as having every
            // feature on. A positive tenant has only the codes in EnabledFeatures.
            services.AddDouble<ITenantFeatureRepository, TenantFeatureRepository>(d => d
                .Replace("IsEnabledAsync", args => Task.FromResult(
                    args[0] is not int tenantId || tenantId <= 0 || sql.EnabledFeatures.Contains((string)args[1]!))));
            services.AddDouble<IOwnerAdminRepository, OwnerAdminRepository>((d, provider, _) => d
                .Replace("GetClientTaxProfileAsync", args =>
                {
                    var user = provider.GetRequiredService<ICurrentUserContext>();
                    // A super admin's call uses the tenant id passed in, while any other caller's
                    // call uses the caller's own tenant, whatever argument is given.
                    var tenantId = user.IsSuperAdmin ? (int?)args[0] : user.ClientTenantId;
                    // A missing or non-positive tenant yields null. Otherwise the profile is
                    // always GST-registered, with the HSN rule taken from ShopSql.
                    return Task.FromResult(tenantId is null or <= 0 ? null : new ClientTaxProfileDto
                    {
                        ClientTenantId = tenantId.Value,
                        IsGstRegistered = true,
                        RequireHsnForGstBilling = sql.RequireHsn
                    });
                }));
            services.AddDouble<IProductRepository, ProductRepository>((d, provider, _) => d
                .Replace("GetLastGeneratedBarcodeAsync", args =>
                {
                    var db = provider.GetRequiredService<PosDbContext>();
                    var tenantId = (int?)args[0];
                    // The tenant's product and variant barcodes are pulled into memory. Only
                    // nine-character, all-ASCII-digit codes are kept, and the greatest is
                    // returned, or null if none qualify. All kept codes have the same length, so
                    // string order equals numeric order: "000000012" beats "000000009". Seeded
                    // barcodes such as "RICE" never match.
                    return Task.FromResult(db.Products.Where(x => x.ClientTenantId == tenantId).Select(x => x.Barcode)
                        .Concat(db.ProductVariants.Where(x => x.ClientTenantId == tenantId).Select(x => x.Barcode))
                        .AsEnumerable()
                        .Where(code => code.Length == 9 && code.All(char.IsAsciiDigit))
                        .OrderDescending()
                        .FirstOrDefault());
                }));
            // Runs after the doubles are added, so a test's own registrations come last. For a
            // single service, the container resolves the last registration.
            configure?.Invoke(services);
        });
    }

    /// <summary>
    /// Owner with the wildcard permission. UserId is the tenant times 100, so tenant 1 gives 100.
    /// The outlet list may be empty, as in Owner(2).
    /// </summary>
    public static AuthUserDto Owner(int tenantId, params int[] outletIds) => new()
    {
        UserId = tenantId * 100,
        ClientTenantId = tenantId,
        OutletIds = outletIds.ToList(),
        RoleCode = "OWNER",
        PermissionCodes = ["*"],
        DisplayName = $"Owner {tenantId}",
        UserType = "OwnerAdmin"
    };

    /// <summary>
    /// Staff carry only the pos.billing permission, so the tests expect services that need anything
    /// else to refuse them.
    /// </summary>
    public static AuthUserDto Staff(int tenantId, int staffUserId, string roleCode, params int[] outletIds) => new()
    {
        UserId = staffUserId,
        StaffUserId = staffUserId,
        ClientTenantId = tenantId,
        OutletIds = outletIds.ToList(),
        RoleCode = roleCode,
        PermissionCodes = ["pos.billing"],
        DisplayName = $"{roleCode} {staffUserId}",
        UserType = "Staff"
    };

    /// <summary>
    /// Runs one request as the given caller (null is a guest) against one service.
    /// </summary>
    public static async Task<TResult> As<TService, TResult>(this PosFixture fixture, AuthUserDto? user, Func<TService, Task<TResult>> call)
        where TService : notnull
    {
        // Each call gets its own scope and context, disposed after the awaited call, so entities
        // seen by one request are not tracked by the next.
        using var scope = fixture.CreateScope(user);
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public static async Task As<TService>(this PosFixture fixture, AuthUserDto? user, Func<TService, Task> call)
        where TService : notnull
    {
        using var scope = fixture.CreateScope(user);
        await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public static T Read<T>(this PosFixture fixture, Func<PosDbContext, T> read)
    {
        // Scope with no caller. The delegate must finish all its work, including any SaveChanges,
        // before the scope is disposed.
        using var scope = fixture.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<PosDbContext>());
    }

    public static T Add<T>(this PosFixture fixture, T entity) where T : class
    {
        // The entity is saved at once, so its database-generated keys, and those of child
        // collections added with it, are set on the returned object.
        using var scope = fixture.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        db.Add(entity);
        db.SaveChanges();
        return entity;
    }

    /// <summary>
    /// Example: AddOutlet(1) creates an outlet coded MAIN and named "MAIN 1".
    /// </summary>
    public static Outlet AddOutlet(this PosFixture fixture, int tenantId, string code = "MAIN") => fixture.Add(new Outlet
    {
        ClientTenantId = tenantId,
        Code = code,
        Name = $"{code} {tenantId}",
        State = "Karnataka",
        IsActive = true
    });

    public static Category AddCategory(this PosFixture fixture, Outlet outlet, string name = "Drinks", int? parentId = null) => fixture.Add(new Category
    {
        ClientTenantId = outlet.ClientTenantId,
        OutletId = outlet.Id,
        ParentCategoryId = parentId,
        Name = name,
        IsActive = true,
        CreatedAt = DateTime.UtcNow
    });

    /// <summary>
    /// Barcode is the upper-cased name, so "Rice" becomes "RICE". HSN 2106 and CGST + SGST are the
    /// starting tax values, which the tax-mapping audit reports as the before state.
    /// </summary>
    public static Product AddProduct(this PosFixture fixture, Category category, string name, decimal price, int stock,
        decimal taxRate = 0, decimal cost = 0, int reorderLevel = 0, bool trackStock = true) => fixture.Add(new Product
    {
        ClientTenantId = category.ClientTenantId,
        CategoryId = category.Id,
        Name = name,
        Barcode = name.ToUpperInvariant(),
        HsnCode = "2106",
        GstType = "CGST + SGST",
        TrackingMode = "None",
        SellingPrice = price,
        PurchasePrice = cost,
        TaxRate = taxRate,
        TrackStock = trackStock,
        StockQuantity = stock,
        ReorderLevel = reorderLevel,
        IsActive = true,
        CreatedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow
    });

    /// <summary>
    /// An invoice written straight to the database, for the jobs that only read invoices.
    /// </summary>
    public static Invoice AddInvoice(this PosFixture fixture, Outlet outlet, DateTime date, decimal total, int? shiftId = null,
        bool isReturn = false, params (PaymentMethod Method, decimal Amount)[] payments) => fixture.Add(new Invoice
    {
        ClientTenantId = outlet.ClientTenantId,
        OutletId = outlet.Id,
        ShiftSessionId = shiftId,
        InvoiceNumber = $"SEED-{Guid.NewGuid():N}",
        InvoiceDate = date,
        ServiceMode = "Dine In",
        SubTotal = total,
        GrandTotal = total,
        IsSalesReturn = isReturn,
        Payments = payments.Select(payment => new Payment { Method = payment.Method, Amount = payment.Amount, PaymentDate = date }).ToList()
    });

    /// <summary>
    /// Opens the caller's shift at the outlet through the shift service, as billing needs.
    /// </summary>
    public static async Task<ShiftSummaryDto> OpenShift(this PosFixture fixture, AuthUserDto user, int outletId, decimal openingCash = 0)
        => (await fixture.As<IShiftService, ShiftSummaryDto?>(user, shifts => shifts.OpenAsync(new OpenShiftDto { OutletId = outletId, OpeningCash = openingCash })))!;

    /// <summary>
    /// Assert.ThrowsAsync matches the exact exception type, not subclasses, and the message must
    /// match character for character. The exception is returned for further checks.
    /// </summary>
    public static async Task<T> Fails<T>(Func<Task> call, string message) where T : Exception
    {
        var exception = await Assert.ThrowsAsync<T>(call);
        Assert.Equal(message, exception.Message);
        return exception;
    }
}
