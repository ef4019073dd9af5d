/*
 * Registers two route groups. /table-orders passes table codes, order ids and bodies to
 * ITableOrderService, and /print hands print-job, retention and bridge calls to
 * IPrintDispatchService. Each lambda only binds and forwards, and any query value left off takes
 * the default written in the lambda.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Endpoints;

/// <summary>
/// Table orders with their external (QR) orders, and print jobs with their bridges.
/// </summary>
public static class OrderEndpoints
{
    public static void MapOrderEndpoints(this RouteGroupBuilder api)
    {
        var tables = api.MapGroup("/table-orders");
        tables.MapGet("/tables", (ITableOrderService service, CancellationToken ct) => service.GetTablesAsync(ct));
        // status defaults to an empty string and take to 200, so a plain GET
        // /table-orders/external calls GetExternalOrdersAsync with "" and 200.
        tables.MapGet("/external", (ITableOrderService service, CancellationToken ct, string status = "", int take = 200) => service.GetExternalOrdersAsync(status, take, ct));
        // outletId is a required int here, so leaving it out of the query gives a 400.
        tables.MapGet("/kot-token", (int outletId, ITableOrderService service, CancellationToken ct) => service.GetNextKotTokenAsync(outletId, ct));
        // tableCode is any single path segment, and outletId is an optional query value passed as
        // null when absent.
        tables.MapPost("/{tableCode}/open", (string tableCode, int? outletId, ITableOrderService service, CancellationToken ct) => service.OpenAsync(tableCode, outletId, ct));
        tables.MapPut("/{tableCode}", (string tableCode, UpsertTableOrderDto request, int? outletId, ITableOrderService service, CancellationToken ct) => service.SaveAsync(tableCode, request, outletId, ct));
        tables.MapPost("/{tableCode}/close", (string tableCode, int? outletId, ITableOrderService service, CancellationToken ct) => service.CloseAsync(tableCode, outletId, ct));
        tables.MapPost("/external/by-table/{tableCode}/accept", (string tableCode, ITableOrderService service, CancellationToken ct) => service.AcceptExternalAsync(tableCode, ct));
        // Accept and reject are overloaded. The by-table paths call the string-code overload and
        // the {orderId:int} paths call the int one, so a non-numeric id misses the route rather
        // than being treated as a table code.
        tables.MapPost("/external/{orderId:int}/accept", (int orderId, ITableOrderService service, CancellationToken ct) => service.AcceptExternalAsync(orderId, ct));
        tables.MapPost("/external/by-table/{tableCode}/reject", (string tableCode, ITableOrderService service, CancellationToken ct) => service.RejectExternalAsync(tableCode, ct));
        tables.MapPost("/external/{orderId:int}/reject", (int orderId, ITableOrderService service, CancellationToken ct) => service.RejectExternalAsync(orderId, ct));
        tables.MapPost("/external/{orderId:int}/food-ready", (int orderId, ITableOrderService service, CancellationToken ct) => service.MarkExternalFoodReadyAsync(orderId, ct));

        var print = api.MapGroup("/print");
        print.MapPost("/jobs", (PrintJobRequestDto request, IPrintDispatchService service, CancellationToken ct) => service.DispatchAsync(request, ct));
        print.MapPost("/jobs/{id:int}/claim", (int id, PrintJobClaimRequestDto request, IPrintDispatchService service, CancellationToken ct) => service.ClaimAsync(id, request, ct));
        // take defaults to 25 for pending jobs and to 100 for the recent list below, where status
        // stays empty unless given.
        print.MapGet("/jobs/pending", (int? outletId, IPrintDispatchService service, CancellationToken ct, int take = 25) => service.GetPendingAsync(outletId, take, ct));
        print.MapGet("/jobs", (int? outletId, IPrintDispatchService service, CancellationToken ct, string status = "", int take = 100) => service.GetRecentAsync(outletId, status, take, ct));
        print.MapPut("/jobs/{id:int}/status", (int id, PrintJobStatusUpdateDto request, IPrintDispatchService service, CancellationToken ct) => service.UpdateStatusAsync(id, request, ct));
        print.MapGet("/retention", (int? outletId, IPrintDispatchService service, CancellationToken ct) => service.GetRetentionSettingsAsync(outletId, ct));
        print.MapPut("/retention", (PrintJobRetentionSettingsDto settings, IPrintDispatchService service, CancellationToken ct) => service.SaveRetentionSettingsAsync(settings, ct));
        // Query values left off fall back to 24 hours, 7 days and 5000 rows, so POST
        // /print/purge?outletId=3 calls PurgeAsync(3, 24, 7, 5000).
        print.MapPost("/purge", (int? outletId, IPrintDispatchService service, CancellationToken ct, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000)
            => service.PurgeAsync(outletId, printedRetentionHours, failedRetentionDays, maxRows, ct));
        print.MapGet("/bridges", (int? outletId, IPrintDispatchService service, CancellationToken ct) => service.GetBridgeStatusesAsync(outletId, ct));
        print.MapPost("/bridges/heartbeat", (PrintBridgeHeartbeatDto request, IPrintDispatchService service, CancellationToken ct) => service.SaveBridgeHeartbeatAsync(request, ct));
        print.MapPost("/bridges/{bridgeName}/stop", (string bridgeName, IPrintDispatchService service, CancellationToken ct) => service.StopBridgeAsync(bridgeName, ct));
    }
}
