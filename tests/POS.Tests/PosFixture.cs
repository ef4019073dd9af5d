using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using POS.Api;
using POS.Application;
using POS.Application.Interfaces.Services;
using POS.Infrastructure;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;

namespace POS.Tests;

/// <summary>
/// The program's own container, with PosDbContext on one SQLite in-memory database that lives as
/// long as the fixture. Each scope is one request; its caller is set as the API sets it.
/// </summary>
public sealed class PosFixture : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    /// <summary>
    /// configure runs after the program's registrations, so a test can put doubles in place.
    /// </summary>
    public PosFixture(Action<IServiceCollection>? configure = null)
    {
        _connection.Open();
        var services = new ServiceCollection()
            .AddApplication()
            .AddInfrastructure(new ConfigurationBuilder().Build());
        services.AddSingleton(new DbContextOptionsBuilder<PosDbContext>().UseSqlite(_connection).Options);
        services.AddScoped<CurrentUserContext>();
        services.AddScoped<ICurrentUserContext>(provider => provider.GetRequiredService<CurrentUserContext>());
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();

        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<PosDbContext>().Database.EnsureCreated();
    }

    public ServiceProvider Services { get; }

    /// <summary>
    /// A new scope whose caller is the given session user, or nobody when it is null.
    /// </summary>
    public IServiceScope CreateScope(AuthUserDto? user = null)
    {
        var scope = Services.CreateScope();
        if (user is not null)
            scope.ServiceProvider.GetRequiredService<CurrentUserContext>().SetUser(user);
        return scope;
    }

    public void Dispose()
    {
        Services.Dispose();
        _connection.Dispose();
    }
}
