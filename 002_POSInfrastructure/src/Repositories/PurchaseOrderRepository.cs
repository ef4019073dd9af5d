/*
 * Reads and stages purchase orders through the EF Core context. Every read starts from
 * ScopedOrders, so tenant scoping applies to all of them. AddAsync and Update only mark entities
 * for a later save.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class PurchaseOrderRepository : IPurchaseOrderRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public PurchaseOrderRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Filters to the user's tenant only for a non-super-admin user who has a tenant id. A super
    /// admin, or a user without a tenant id, sees all orders.
    /// </summary>
    private IQueryable<PurchaseOrder> ScopedOrders()
    {
        var query = _dbContext.PurchaseOrders.AsQueryable();
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId is int tenantId)
            query = query.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
        return query;
    }

    /// <summary>
    /// Take is clamped first: 5 becomes 20, 1000 becomes 300, and the default 100 stays. Orders
    /// come newest order date first, with Id breaking ties.
    /// </summary>
    public async Task<List<PurchaseOrder>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default)
        => await ScopedOrders()
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
                .ThenInclude(x => x.Product)
            .Include(x => x.Lines)
                .ThenInclude(x => x.ProductVariant)
            .OrderByDescending(x => x.OrderDate)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(take, 20, 300))
            .ToListAsync(cancellationToken);

    public Task<PurchaseOrder?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => ScopedOrders()
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
                .ThenInclude(x => x.Product)
            .Include(x => x.Lines)
                .ThenInclude(x => x.ProductVariant)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Loads Lines only, so the outlet, supplier and product navigations stay unloaded.
    /// </summary>
    public Task<PurchaseOrder?> GetByNumberAsync(string purchaseOrderNumber, CancellationToken cancellationToken = default)
        => ScopedOrders()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.PurchaseOrderNumber == purchaseOrderNumber, cancellationToken);

    /// <summary>
    /// Picks the highest PO- number by text order, not numeric order, so it is the latest only
    /// while numbers share one width. Returns null when none exist in scope.
    /// </summary>
    public Task<string?> GetLastPurchaseOrderNumberAsync(CancellationToken cancellationToken = default)
        => ScopedOrders()
            .Where(x => x.PurchaseOrderNumber.StartsWith("PO-"))
            .OrderByDescending(x => x.PurchaseOrderNumber)
            .Select(x => x.PurchaseOrderNumber)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Only tracks the order as added; nothing is written until the context saves its changes.
    /// </summary>
    public Task AddAsync(PurchaseOrder purchaseOrder, CancellationToken cancellationToken = default)
        => _dbContext.PurchaseOrders.AddAsync(purchaseOrder, cancellationToken).AsTask();

    public void Update(PurchaseOrder purchaseOrder)
        => _dbContext.PurchaseOrders.Update(purchaseOrder);
}
