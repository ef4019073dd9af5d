/*
 * Maps the till-side routes: a summary at /dashboard, then groups for categories, customers,
 * products, invoices, parked bills and shifts. Each lambda binds path, query and body values and
 * forwards them to one service interface. Id routes use :int constraints and parked bills use
 * :guid, so literal paths such as /products/uoms or /shifts/usable never bind as ids.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Endpoints;

/// <summary>
/// Dashboard, categories, customers, products, invoices, parked bills and shifts.
/// </summary>
public static class SalesEndpoints
{
    public static void MapSalesEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/dashboard", (IDashboardService service, CancellationToken ct) => service.GetSummaryAsync(ct));

        var categories = api.MapGroup("/categories");
        // clientTenantId and outletId are both optional query values, null when absent, and the
        // product list takes the same pair after search and categoryId.
        categories.MapGet("/", (int? clientTenantId, int? outletId, ICategoryService service, CancellationToken ct) => service.GetAllAsync(clientTenantId, outletId, ct));
        categories.MapGet("/{id:int}", (int id, ICategoryService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        categories.MapPost("/", (CategoryUpsertDto request, ICategoryService service, CancellationToken ct) => service.SaveAsync(request, ct));
        categories.MapDelete("/{id:int}", (int id, ICategoryService service, CancellationToken ct) => service.DeleteAsync(id, ct));

        var customers = api.MapGroup("/customers");
        customers.MapGet("/", (ICustomerService service, CancellationToken ct) => service.GetAllAsync(ct));
        customers.MapGet("/{id:int}", (int id, ICustomerService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        customers.MapPost("/", (CustomerUpsertDto request, ICustomerService service, CancellationToken ct) => service.SaveAsync(request, ct));
        customers.MapDelete("/{id:int}", (int id, ICustomerService service, CancellationToken ct) => service.DeleteAsync(id, ct));

        var products = api.MapGroup("/products");
        products.MapGet("/", (string? search, int? categoryId, int? clientTenantId, int? outletId, IProductService service, CancellationToken ct) => service.GetAllAsync(search, categoryId, clientTenantId, outletId, ct));
        products.MapGet("/{id:int}", (int id, IProductService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        // barcode is an unconstrained path string, so any text, digits included, reaches
        // GetByBarcodeAsync under the separate /barcode segment.
        products.MapGet("/barcode/{barcode}", (string barcode, IProductService service, CancellationToken ct) => service.GetByBarcodeAsync(barcode, ct));
        products.MapGet("/variant-names", (IProductService service, CancellationToken ct) => service.GetVariantNamesAsync(ct));
        products.MapGet("/uoms", (IProductService service, CancellationToken ct) => service.GetUomsAsync(ct));
        // POST /products/uoms and POST /products/bulk-import are literal paths beside POST
        // /products/, so they never reach the product save.
        products.MapPost("/uoms", (ProductUomUpsertDto request, IProductService service, CancellationToken ct) => service.SaveUomAsync(request, ct));
        products.MapPost("/", (ProductUpsertDto request, IProductService service, CancellationToken ct) => service.SaveAsync(request, ct));
        products.MapPost("/bulk-import", (ProductBulkImportRequestDto request, IProductService service, CancellationToken ct) => service.BulkImportAsync(request, ct));
        products.MapDelete("/{id:int}", (int id, IProductService service, CancellationToken ct) => service.DeleteAsync(id, ct));

        var invoices = api.MapGroup("/invoices");
        invoices.MapGet("/", (IInvoiceService service, CancellationToken ct) => service.GetAllAsync(ct));
        // GET /invoices/shift/5 calls GetByShiftAsync(5), and the extra /shift segment keeps it
        // apart from the single-invoice route below.
        invoices.MapGet("/shift/{shiftId:int}", (int shiftId, IInvoiceService service, CancellationToken ct) => service.GetByShiftAsync(shiftId, ct));
        invoices.MapGet("/{id:int}", (int id, IInvoiceService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        // Both reports take the same request DTO as a JSON body, which is why they are POSTs even
        // though they return reports.
        invoices.MapPost("/reports/sales", (SalesReportRequestDto request, IInvoiceService service, CancellationToken ct) => service.GetSalesReportAsync(request, ct));
        invoices.MapPost("/reports/profit-loss", (SalesReportRequestDto request, IInvoiceService service, CancellationToken ct) => service.GetProfitLossReportAsync(request, ct));
        invoices.MapPost("/", (CreateInvoiceDto request, IInvoiceService service, CancellationToken ct) => service.CreateAsync(request, ct));
        // Collecting a payment needs both the invoice id from the path and a payment body.
        invoices.MapPost("/{id:int}/payments", (int id, CollectInvoicePaymentDto request, IInvoiceService service, CancellationToken ct) => service.CollectPaymentAsync(id, request, ct));

        var parkedBills = api.MapGroup("/parked-bills");
        // outletId is required, so GET /parked-bills without it returns 400.
        parkedBills.MapGet("/", (int outletId, IParkedBillService service, CancellationToken ct) => service.GetAllAsync(outletId, ct));
        parkedBills.MapPost("/", (UpsertParkedBillDto request, IParkedBillService service, CancellationToken ct) => service.CreateAsync(request, ct));
        // Parked bills are keyed by Guid, not int, and the :guid constraint turns a malformed id
        // into a 404.
        parkedBills.MapPut("/{id:guid}", (Guid id, UpsertParkedBillDto request, IParkedBillService service, CancellationToken ct) => service.UpdateAsync(id, request, ct));
        parkedBills.MapPost("/{id:guid}/recall", (Guid id, IParkedBillService service, CancellationToken ct) => service.RecallAsync(id, ct));
        parkedBills.MapDelete("/{id:guid}", (Guid id, IParkedBillService service, CancellationToken ct) => service.DeleteAsync(id, ct));

        var shifts = api.MapGroup("/shifts");
        // current and history both require outletId, and history's take defaults to 50.
        shifts.MapGet("/current", (int outletId, IShiftService service, CancellationToken ct) => service.GetCurrentAsync(outletId, ct));
        shifts.MapGet("/history", (int outletId, IShiftService service, CancellationToken ct, int take = 50) => service.GetHistoryAsync(outletId, take, ct));
        shifts.MapGet("/{id:int}", (int id, IShiftService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        shifts.MapPost("/open", (OpenShiftDto request, IShiftService service, CancellationToken ct) => service.OpenAsync(request, ct));
        shifts.MapPost("/close", (CloseShiftDto request, IShiftService service, CancellationToken ct) => service.CloseAsync(request, ct));
        shifts.MapGet("/usable", (int outletId, IShiftService service, CancellationToken ct) => service.RequireUsableOpenShiftAsync(outletId, ct));
    }
}
