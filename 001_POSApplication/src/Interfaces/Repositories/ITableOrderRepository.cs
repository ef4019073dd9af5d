/*
 * Declares dining-table and table-order data access. It looks up tables by code with an optional
 * outlet, and finds active, pending external and merge-target orders. It accepts, rejects or marks
 * external orders as food ready. KOT numbers are obtained per outlet and tenant, and a replayed
 * number can be registered.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ITableOrderRepository
{
    Task<List<DiningTable>> GetTablesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// status is a free string and take caps the count; neither has a default.
    /// </summary>
    Task<List<TableOrder>> GetExternalOrdersAsync(string status, int take, CancellationToken cancellationToken = default);
    Task<DiningTable?> GetTableByCodeAsync(string code, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetActiveOrderAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetOrderByIdAsync(int orderId, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetPendingExternalOrderByTableCodeAsync(string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetMergeTargetOrderAsync(int diningTableId, int sourceOrderId, CancellationToken cancellationToken = default);
    Task<bool> HasActiveOrderForTableAsync(int diningTableId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each Try method takes the time of the change and returns a bool the caller must check before
    /// treating the order as changed.
    /// </summary>
    Task<bool> TryAcceptExternalOrderAsync(int orderId, DateTime acceptedAt, CancellationToken cancellationToken = default);
    Task<bool> TryRejectExternalOrderAsync(int orderId, DateTime rejectedAt, CancellationToken cancellationToken = default);
    Task<bool> TryMarkExternalOrderFoodReadyAsync(int orderId, DateTime readyAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns string?, so callers must handle a null number.
    /// </summary>
    Task<string?> GetNextKotNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a KOT number already issued, keyed by the same outlet and tenant pair as
    /// GetNextKotNumberAsync.
    /// </summary>
    Task RegisterReplayedKotNumberAsync(int outletId, int? clientTenantId, string kotNumber, CancellationToken cancellationToken = default);
    Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default);
}
