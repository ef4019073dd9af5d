/*
 * Declares stock movement access: recent movements, ageing activity, a per-product ledger, a
 * per-outlet balance as an int, and adding a movement.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IStockMovementRepository
{
    Task<List<StockMovement>> GetRecentAsync(int count = 20, CancellationToken cancellationToken = default);
    Task<List<StockMovement>> GetAgeingActivityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only productId is required; variant, outlet and end date are optional.
    /// </summary>
    Task<List<StockMovement>> GetLedgerAsync(int productId, int? productVariantId, int? outletId, DateTime? toDate, CancellationToken cancellationToken = default);
    Task<int> GetBalanceAsync(int outletId, int productId, int? productVariantId, CancellationToken cancellationToken = default);
    Task AddAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
