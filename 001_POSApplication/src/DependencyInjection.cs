/*
 * Registers the application-layer services with the dependency injection container. Each service
 * interface is bound to its implementation with scoped lifetime, so one instance is shared within
 * a scope such as a single web request. Hosts call AddApplication once at startup.
 */
using Microsoft.Extensions.DependencyInjection;
using POS.Application.Interfaces.Services;
using POS.Application.Services;

namespace POS.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<IDashboardService, DashboardService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IInvoiceService, InvoiceService>();
        services.AddScoped<IParkedBillService, ParkedBillService>();
        services.AddScoped<IShiftService, ShiftService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IGrnService, GrnService>();
        services.AddScoped<IPurchaseOrderService, PurchaseOrderService>();
        services.AddScoped<ITableOrderService, TableOrderService>();
        services.AddScoped<IDigitalMenuService, DigitalMenuService>();
        services.AddScoped<IOwnerAdminService, OwnerAdminService>();
        services.AddScoped<IPrintDispatchService, PrintDispatchService>();
        services.AddScoped<IOperatingExpenseService, OperatingExpenseService>();
        // The three offline and outlet-mode interfaces get the Null-prefixed classes here. If the
        // same interface is registered again later, that later registration wins when a single
        // instance is resolved.
        services.AddScoped<IOfflineOperationRecorder, NullOfflineOperationRecorder>();
        services.AddScoped<IOutletReplayContext, NullOutletReplayContext>();
        services.AddScoped<IOutletOperationalModeGuard, NullOutletOperationalModeGuard>();

        return services;
    }
}
