using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;

namespace POS.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Registers PosDbContext on the SQL Server named by ConnectionStrings:PosDb, its connection
    /// carrying the request caller's tenant for the row security policy, the same scoped context as
    /// the unit of work, and every repository as scoped. Returns the same collection so calls can
    /// be chained.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddDbContext<PosDbContext>((provider, options) =>
            options.UseSqlServer(configuration.GetConnectionString("PosDb"))
                .AddInterceptors(new TenantSessionContextInterceptor(provider.GetRequiredService<ICurrentUserContext>())));
        services.AddScoped<IUnitOfWork>(provider => provider.GetRequiredService<PosDbContext>());

        services.AddScoped<ICategoryRepository, CategoryRepository>();
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<IDigitalMenuRepository, DigitalMenuRepository>();
        services.AddScoped<IGrnRepository, GrnRepository>();
        services.AddScoped<IInvoiceRepository, InvoiceRepository>();
        services.AddScoped<IOperatingExpenseRepository, OperatingExpenseRepository>();
        services.AddScoped<IOwnerAdminRepository, OwnerAdminRepository>();
        services.AddScoped<IParkedBillRepository, ParkedBillRepository>();
        services.AddScoped<IPrintJobRepository, PrintJobRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IPurchaseOrderRepository, PurchaseOrderRepository>();
        services.AddScoped<IRetailInventoryRepository, RetailInventoryRepository>();
        services.AddScoped<IShiftRepository, ShiftRepository>();
        services.AddScoped<IStockMovementRepository, StockMovementRepository>();
        services.AddScoped<ITableOrderRepository, TableOrderRepository>();
        services.AddScoped<ITenantFeatureRepository, TenantFeatureRepository>();

        return services;
    }
}
