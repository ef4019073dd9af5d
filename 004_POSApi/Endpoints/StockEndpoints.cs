/*
 * Maps four groups, /inventory, /grn, /purchase-orders and /expenses, and each lambda forwards to
 * its service with values bound from the path, the query or a JSON body. Filtered searches and the
 * stock ledger are POSTs whose body is the filter, while reads by id and the fixed inventory
 * reports are GETs.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Endpoints;

/// <summary>
/// Inventory, suppliers and goods receipts, purchase orders and operating expenses. Reads that take
/// a filter object take it as a JSON body, so they are POST routes.
/// </summary>
public static class StockEndpoints
{
    public static void MapStockEndpoints(this RouteGroupBuilder api)
    {
        var inventory = api.MapGroup("/inventory");
        inventory.MapGet("/overview", (IInventoryService service, CancellationToken ct) => service.GetOverviewAsync(ct));
        inventory.MapGet("/valuation", (IInventoryService service, CancellationToken ct) => service.GetValuationAsync(ct));
        inventory.MapGet("/ageing", (IInventoryService service, CancellationToken ct) => service.GetAgeingAsync(ct));
        inventory.MapGet("/reorder", (IInventoryService service, CancellationToken ct) => service.GetReorderSuggestionsAsync(ct));
        // A GET to this path would get a 405, so the filter must be sent as a JSON body.
        inventory.MapPost("/ledger", (StockLedgerFilterDto filter, IInventoryService service, CancellationToken ct) => service.GetLedgerAsync(filter, ct));
        // take defaults to 100 when the query omits it.
        inventory.MapGet("/audit", (IInventoryService service, CancellationToken ct, int take = 100) => service.GetAuditAsync(take, ct));
        inventory.MapPost("/adjust", (InventoryAdjustmentDto request, IInventoryService service, CancellationToken ct) => service.AdjustStockAsync(request, ct));
        inventory.MapPost("/tax-mapping", (InventoryTaxMappingDto request, IInventoryService service, CancellationToken ct) => service.MapTaxAsync(request, ct));
        inventory.MapPost("/availability", (InventoryAvailabilityDto request, IInventoryService service, CancellationToken ct) => service.SetAvailabilityAsync(request, ct));

        var grn = api.MapGroup("/grn");
        grn.MapGet("/suppliers", (IGrnService service, CancellationToken ct) => service.GetSuppliersAsync(ct));
        grn.MapPost("/suppliers", (SupplierUpsertDto request, IGrnService service, CancellationToken ct) => service.SaveSupplierAsync(request, ct));
        grn.MapDelete("/suppliers/{id:int}", (int id, IGrnService service, CancellationToken ct) => service.DeleteSupplierAsync(id, ct));
        // Receipt and return searches sit on literal /search paths that never bind as {id:int}, so
        // GET /grn/12 fetches one note.
        grn.MapPost("/search", (GrnFilterDto filter, IGrnService service, CancellationToken ct) => service.GetGrnsAsync(filter, ct));
        grn.MapGet("/{id:int}", (int id, IGrnService service, CancellationToken ct) => service.GetGrnAsync(id, ct));
        // Draft and complete share GrnUpsertDto, so the path called, not the body, selects between
        // saving a draft and completing.
        grn.MapPost("/draft", (GrnUpsertDto request, IGrnService service, CancellationToken ct) => service.SaveDraftAsync(request, ct));
        grn.MapPost("/complete", (GrnUpsertDto request, IGrnService service, CancellationToken ct) => service.CompleteAsync(request, ct));
        grn.MapPost("/returns/search", (PurchaseReturnFilterDto filter, IGrnService service, CancellationToken ct) => service.GetPurchaseReturnsAsync(filter, ct));
        grn.MapGet("/returns/{id:int}", (int id, IGrnService service, CancellationToken ct) => service.GetPurchaseReturnAsync(id, ct));
        // Creating a return posts to /grn/returns, which is separate from /grn/returns/search.
        grn.MapPost("/returns", (PurchaseReturnCreateDto request, IGrnService service, CancellationToken ct) => service.CreatePurchaseReturnAsync(request, ct));

        var purchaseOrders = api.MapGroup("/purchase-orders");
        purchaseOrders.MapGet("/", (IPurchaseOrderService service, CancellationToken ct) => service.GetRecentAsync(ct));
        purchaseOrders.MapGet("/{id:int}", (int id, IPurchaseOrderService service, CancellationToken ct) => service.GetAsync(id, ct));
        // Through this group, orders are created only from reorder suggestions, and there is no
        // plain create or update route.
        purchaseOrders.MapPost("/from-reorder", (PurchaseOrderCreateFromReorderDto request, IPurchaseOrderService service, CancellationToken ct) => service.CreateFromReorderAsync(request, ct));
        // Cancelling is a POST with the id in the path and no body.
        purchaseOrders.MapPost("/{id:int}/cancel", (int id, IPurchaseOrderService service, CancellationToken ct) => service.CancelAsync(id, ct));

        var expenses = api.MapGroup("/expenses");
        expenses.MapPost("/search", (OperatingExpenseFilterDto filter, IOperatingExpenseService service, CancellationToken ct) => service.GetAsync(filter, ct));
        expenses.MapGet("/{id:int}", (int id, IOperatingExpenseService service, CancellationToken ct) => service.GetByIdAsync(id, ct));
        // Expenses are saved through one POST to the group root, and delete takes the id from the
        // path.
        expenses.MapPost("/", (OperatingExpenseUpsertDto request, IOperatingExpenseService service, CancellationToken ct) => service.SaveAsync(request, ct));
        expenses.MapDelete("/{id:int}", (int id, IOperatingExpenseService service, CancellationToken ct) => service.DeleteAsync(id, ct));
    }
}
