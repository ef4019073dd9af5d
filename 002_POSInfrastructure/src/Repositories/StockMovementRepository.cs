/*
 * Reads and records stock movements through the EF Core context, limiting movement queries to the
 * current user's client tenant unless the user is a super admin or has no tenant id. Read methods
 * return recent movements with product, variant and outlet loaded, sale and stock-in activity for
 * ageing, or a per-product ledger in time order. The balance lookup reads stored inventory
 * balances and falls back to variant or product stock quantities. AddAsync only tracks the new
 * movement, so the caller must save the context.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class StockMovementRepository : IStockMovementRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public StockMovementRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Super admins and users without a tenant id get every movement unfiltered. GetBalanceAsync
    /// reads other tables and does not go through this scope.
    /// </summary>
    private IQueryable<StockMovement> ScopedMovements()
    {
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue)
        {
            return _dbContext.StockMovements.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
        }

        return _dbContext.StockMovements;
    }

    public Task<List<StockMovement>> GetRecentAsync(int count = 20, CancellationToken cancellationToken = default)
    {
        return ScopedMovements()
            .Include(x => x.Product)
            .Include(x => x.ProductVariant)
            .Include(x => x.Outlet)
            .OrderByDescending(x => x.CreatedAt)
            .Take(count)
            .ToListAsync(cancellationToken);
    }

    public Task<List<StockMovement>> GetAgeingActivityAsync(CancellationToken cancellationToken = default)
    {
        // Matches sale-out and stock-in movements, plus any movement that references a customer
        // invoice whatever its type. Related entities are not loaded.
        return ScopedMovements()
            .Where(x => x.MovementType == Shared.Enums.StockMovementType.SaleOut || x.ReferenceType == Shared.Enums.ReferenceType.CustomerInvoice
                || x.MovementType == Shared.Enums.StockMovementType.StockIn)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    public Task<List<StockMovement>> GetLedgerAsync(
        int productId,
        int? productVariantId,
        int? outletId,
        DateTime? toDate,
        CancellationToken cancellationToken = default)
    {
        var query = ScopedMovements()
            .Include(x => x.Product)
            .Include(x => x.ProductVariant)
            .Include(x => x.Outlet)
            .Where(x => x.ProductId == productId);

        // A null variant id keeps only product-level movements, not the movements of all variants
        // of the product.
        query = productVariantId.HasValue
            ? query.Where(x => x.ProductVariantId == productVariantId.Value)
            : query.Where(x => x.ProductVariantId == null);

        if (outletId.HasValue)
        {
            query = query.Where(x => x.OutletId == outletId.Value);
        }

        if (toDate.HasValue)
        {
            // The cut-off is inclusive, so a movement stamped exactly at toDate is kept.
            query = query.Where(x => x.CreatedAt <= toDate.Value);
        }

        // Sorting by Id breaks ties between movements with the same CreatedAt, so the ledger order
        // is repeatable.
        return query.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToListAsync(cancellationToken);
    }

    public async Task<int> GetBalanceAsync(
        int outletId,
        int productId,
        int? productVariantId,
        CancellationToken cancellationToken = default)
    {
        // Casting to int? tells "no balance row" (null) apart from a stored zero.
        // SingleOrDefaultAsync throws if more than one row matches.
        var balance = await _dbContext.InventoryBalances
            .Where(x => x.OutletId == outletId &&
                        x.ProductId == productId &&
                        x.ProductVariantId == productVariantId)
            .Select(x => (int?)x.Quantity)
            .SingleOrDefaultAsync(cancellationToken);

        if (balance.HasValue)
        {
            return balance.Value;
        }

        // The variant counts only if it belongs to productId. A variant of another product yields
        // null, which becomes 0.
        if (productVariantId.HasValue)
        {
            var variantStock = await _dbContext.ProductVariants
                .Where(x => x.Id == productVariantId.Value && x.ProductId == productId)
                .Select(x => (int?)x.StockQuantity)
                .SingleOrDefaultAsync(cancellationToken);

            return variantStock ?? 0;
        }

        var productStock = await _dbContext.Products.Where(x => x.Id == productId)
            .Select(x => (int?)x.StockQuantity)
            .SingleOrDefaultAsync(cancellationToken);

        return productStock ?? 0;
    }

    public Task AddAsync(StockMovement movement, CancellationToken cancellationToken = default)
    {
        return _dbContext.StockMovements.AddAsync(movement, cancellationToken).AsTask();
    }
}
