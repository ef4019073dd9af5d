/*
 * Declares table order operations. These are listing tables and external orders, issuing KOT
 * tokens per outlet, and opening, saving and closing an order by table code. External orders can
 * also be accepted, rejected or marked food-ready.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ITableOrderService
{
    Task<List<DiningTableDto>> GetTablesAsync(CancellationToken cancellationToken = default);
    Task<List<DigitalOrderQueueItemDto>> GetExternalOrdersAsync(string status = "", int take = 200, CancellationToken cancellationToken = default);
    /// <summary>
    /// The KOT token is returned as a string, one per call for the given outlet.
    /// </summary>
    Task<string> GetNextKotTokenAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// OpenAsync returns a non-nullable order, while SaveAsync may return null. Both take an
    /// optional outlet id after the table code.
    /// </summary>
    Task<TableOrderDto> OpenAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrderDto?> SaveAsync(string tableCode, UpsertTableOrderDto request, int? outletId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accepting and rejecting are overloaded by table code string or by order id. Marking food
    /// ready takes only an order id.
    /// </summary>
    Task<TableOrderDto?> AcceptExternalAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrderDto?> AcceptExternalAsync(int orderId, CancellationToken cancellationToken = default);
    Task<TableOrderDto?> RejectExternalAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrderDto?> RejectExternalAsync(int orderId, CancellationToken cancellationToken = default);
    Task<TableOrderDto?> MarkExternalFoodReadyAsync(int orderId, CancellationToken cancellationToken = default);
    Task CloseAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
}
