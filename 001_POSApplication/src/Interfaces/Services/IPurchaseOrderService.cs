/*
 * Declares purchase order operations: a recent list, fetching by id, creating from a reorder
 * request and cancelling by id. Creating returns a nullable order.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IPurchaseOrderService
{
    Task<List<PurchaseOrderDto>> GetRecentAsync(CancellationToken cancellationToken = default);
    Task<PurchaseOrderDto?> GetAsync(int id, CancellationToken cancellationToken = default);
    Task<PurchaseOrderDto?> CreateFromReorderAsync(PurchaseOrderCreateFromReorderDto request, CancellationToken cancellationToken = default);
    Task CancelAsync(int id, CancellationToken cancellationToken = default);
}
