/*
 * Declares storage access for purchase orders: a capped recent list, lookups by id or by number,
 * the last issued number, and add and update.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IPurchaseOrderRepository
{
    Task<List<PurchaseOrder>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default);
    Task<PurchaseOrder?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<PurchaseOrder?> GetByNumberAsync(string purchaseOrderNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns string?, so a caller deriving a next number must handle a null result.
    /// </summary>
    Task<string?> GetLastPurchaseOrderNumberAsync(CancellationToken cancellationToken = default);
    Task AddAsync(PurchaseOrder purchaseOrder, CancellationToken cancellationToken = default);
    void Update(PurchaseOrder purchaseOrder);
}
