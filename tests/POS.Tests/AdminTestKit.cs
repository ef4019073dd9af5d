using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Tests;

/// <summary>
/// Callers, seeding and a caller-aware double for the back-office tests.
/// </summary>
public static class AdminTestKit
{
    public static AuthUserDto SuperAdmin() => new() { UserId = 1, UserType = "SuperAdmin", DisplayName = "Platform", PermissionCodes = ["*"] };

    public static AuthUserDto Owner(int? tenant, params int[] outlets) => new()
    {
        UserId = 10 + (tenant ?? 0), ClientTenantId = tenant, OutletIds = outlets.ToList(), RoleCode = "OWNER",
        UserType = "OwnerAdmin", DisplayName = "Owner", PermissionCodes = ["*"]
    };

    public static AuthUserDto Staff(int tenant, params string[] permissions) => new()
    {
        UserId = 50, StaffUserId = 5, ClientTenantId = tenant, OutletIds = [1], RoleCode = "CASHIER", UserType = "Staff",
        DisplayName = "Cashier", PermissionCodes = permissions.ToList()
    };

    public static T Get<T>(this IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    public static void Seed(this PosFixture fixture, params object[] entities)
    {
        using var scope = fixture.CreateScope();
        var db = scope.Get<PosDbContext>();
        db.AddRange(entities);
        db.SaveChanges();
    }

    /// <summary>
    /// Like AddDouble, but the replaced members also get the request's caller, because the T-SQL
    /// they stand in for scopes rows to the caller's tenant as the real repositories do.
    /// </summary>
    public static IServiceCollection AddCallerDouble<TService, TImplementation>(this IServiceCollection services, Action<RepositoryDouble<TService>, ICurrentUserContext> replace)
        where TService : class
        where TImplementation : class, TService
        => services.AddDouble<TService, TImplementation>((repositoryDouble, provider, _) => replace(repositoryDouble, provider.GetRequiredService<ICurrentUserContext>()));

    public static Task<T> Done<T>(T value) => Task.FromResult(value);

    /// <summary>
    /// The call is refused with the service's own BusinessRuleException and this message.
    /// </summary>
    public static async Task Refused(Func<Task> call, string message)
        => Assert.Equal(message, (await Assert.ThrowsAsync<BusinessRuleException>(call)).Message);
}
