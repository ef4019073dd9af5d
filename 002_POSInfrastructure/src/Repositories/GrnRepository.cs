using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Reads and writes suppliers, goods receipt notes and purchase returns, limiting reads to the
/// current user's tenant.
/// </summary>
public class GrnRepository : IGrnRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public GrnRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Super admins and users without a tenant id see every tenant, as in the other repositories.
    /// </summary>
    private bool IsTenantScoped => !_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue;

    private IQueryable<Supplier> ScopedSuppliers()
        => IsTenantScoped
            ? _dbContext.Suppliers.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.Suppliers;

    /// <summary>
    /// Receipts of the tenant. Document numbers are read from here, so they stay unique across
    /// all of the tenant's outlets.
    /// </summary>
    private IQueryable<GoodsReceiptNote> TenantGrns()
        => IsTenantScoped
            ? _dbContext.GoodsReceiptNotes.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.GoodsReceiptNotes;

    private IQueryable<PurchaseReturn> TenantPurchaseReturns()
        => IsTenantScoped
            ? _dbContext.PurchaseReturns.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.PurchaseReturns;

    /// <summary>
    /// Users who carry a list of outlets see only the receipts of those outlets; super admins and
    /// users without a list see the whole tenant.
    /// </summary>
    private IQueryable<GoodsReceiptNote> ScopedGrns()
        => !_currentUser.IsSuperAdmin && _currentUser.OutletIds.Count > 0
            ? TenantGrns().Where(x => _currentUser.OutletIds.Contains(x.OutletId))
            : TenantGrns();

    private IQueryable<PurchaseReturn> ScopedPurchaseReturns()
        => !_currentUser.IsSuperAdmin && _currentUser.OutletIds.Count > 0
            ? TenantPurchaseReturns().Where(x => _currentUser.OutletIds.Contains(x.OutletId))
            : TenantPurchaseReturns();

    public Task<List<Supplier>> GetSuppliersAsync(CancellationToken cancellationToken = default)
        => ScopedSuppliers()
            .OrderBy(x => x.Name)
            .ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);

    public Task<Supplier?> GetSupplierAsync(int id, CancellationToken cancellationToken = default)
        => ScopedSuppliers().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    public Task AddSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default)
        => _dbContext.Suppliers.AddAsync(supplier, cancellationToken).AsTask();

    public void UpdateSupplier(Supplier supplier)
        => _dbContext.Suppliers.Update(supplier);

    public void RemoveSupplier(Supplier supplier)
        => _dbContext.Suppliers.Remove(supplier);

    /// <summary>
    /// Counts receipts of every tenant and outlet, drafts included, so no receipt is left pointing
    /// at a deleted supplier.
    /// </summary>
    public Task<bool> SupplierHasReceiptsAsync(int supplierId, CancellationToken cancellationToken = default)
        => _dbContext.GoodsReceiptNotes.AnyAsync(x => x.SupplierId == supplierId, cancellationToken);

    /// <summary>
    /// Newest receipt date first, with newest id breaking ties. Empty filter values apply no
    /// filter, and the end date is inclusive.
    /// </summary>
    public Task<List<GoodsReceiptNote>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = ScopedGrns()
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
            .AsQueryable();

        if (filter.OutletId is > 0)
            query = query.Where(x => x.OutletId == filter.OutletId.Value);
        if (filter.SupplierId is > 0)
            query = query.Where(x => x.SupplierId == filter.SupplierId.Value);
        if (!string.IsNullOrWhiteSpace(filter.Status))
        {
            var status = filter.Status.Trim();
            query = query.Where(x => x.Status == status);
        }
        if (filter.FromDate.HasValue)
            query = query.Where(x => x.GrnDate >= filter.FromDate.Value.Date);
        if (filter.ToDate.HasValue)
        {
            var toExclusive = filter.ToDate.Value.Date.AddDays(1);
            query = query.Where(x => x.GrnDate < toExclusive);
        }

        return query
            .OrderByDescending(x => x.GrnDate)
            .ThenByDescending(x => x.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the earlier purchase returns with their lines, which the returnable quantities are
    /// worked out from.
    /// </summary>
    public Task<GoodsReceiptNote?> GetGrnAsync(int id, CancellationToken cancellationToken = default)
        => ScopedGrns()
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
            .Include(x => x.PurchaseReturns)
                .ThenInclude(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Lines of the tenant's completed receipts in every outlet, with the receipt and its supplier
    /// loaded for expiry and last-supplier lookups.
    /// </summary>
    public Task<List<GoodsReceiptNoteLine>> GetCompletedGrnLinesForPurchasePlanningAsync(CancellationToken cancellationToken = default)
    {
        var completedGrnIds = TenantGrns()
            .Where(x => x.Status == "Completed")
            .Select(x => x.Id);

        return _dbContext.GoodsReceiptNoteLines
            .Include(x => x.GoodsReceiptNote)
                .ThenInclude(x => x!.Supplier)
            .Where(x => completedGrnIds.Contains(x.GoodsReceiptNoteId))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Newest return date first, with newest id breaking ties. Empty filter values apply no
    /// filter, and the end date is inclusive.
    /// </summary>
    public Task<List<PurchaseReturn>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = ScopedPurchaseReturns()
            .Include(x => x.GoodsReceiptNote)
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
            .AsQueryable();

        if (filter.OutletId is > 0)
            query = query.Where(x => x.OutletId == filter.OutletId.Value);
        if (filter.SupplierId is > 0)
            query = query.Where(x => x.SupplierId == filter.SupplierId.Value);
        if (filter.FromDate.HasValue)
            query = query.Where(x => x.ReturnDate >= filter.FromDate.Value.Date);
        if (filter.ToDate.HasValue)
        {
            var toExclusive = filter.ToDate.Value.Date.AddDays(1);
            query = query.Where(x => x.ReturnDate < toExclusive);
        }

        return query
            .OrderByDescending(x => x.ReturnDate)
            .ThenByDescending(x => x.Id)
            .ToListAsync(cancellationToken);
    }

    public Task<PurchaseReturn?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default)
        => ScopedPurchaseReturns()
            .Include(x => x.GoodsReceiptNote)
            .Include(x => x.Outlet)
            .Include(x => x.Supplier)
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Not scoped: GrnService checks the outlet's tenant itself and reports a mismatch by name.
    /// </summary>
    public Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default)
        => _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <summary>
    /// Variants and category come along: callers pick the variant from the product and snapshot
    /// the category name.
    /// </summary>
    public Task<Product?> GetProductAsync(int id, CancellationToken cancellationToken = default)
    {
        var products = IsTenantScoped
            ? _dbContext.Products.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.Products;

        return products
            .Include(x => x.Category)
            .Include(x => x.Variants)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public Task<ProductVariant?> GetVariantAsync(int id, CancellationToken cancellationToken = default)
    {
        var variants = IsTenantScoped
            ? _dbContext.ProductVariants.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
            : _dbContext.ProductVariants;

        return variants
            .Include(x => x.Product)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Picks the highest "GRN-" number by text order within the tenant, or null when there is
    /// none.
    /// </summary>
    public Task<string?> GetLastGrnNumberAsync(CancellationToken cancellationToken = default)
        => TenantGrns()
            .Where(x => x.GrnNumber.StartsWith("GRN-"))
            .OrderByDescending(x => x.GrnNumber)
            .Select(x => x.GrnNumber)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Picks the highest "PR-" number by text order within the tenant, or null when there is none.
    /// </summary>
    public Task<string?> GetLastPurchaseReturnNumberAsync(CancellationToken cancellationToken = default)
        => TenantPurchaseReturns()
            .Where(x => x.ReturnNumber.StartsWith("PR-"))
            .OrderByDescending(x => x.ReturnNumber)
            .Select(x => x.ReturnNumber)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// This only tracks the receipt in the context. Nothing is written until the context saves
    /// changes.
    /// </summary>
    public Task AddGrnAsync(GoodsReceiptNote grn, CancellationToken cancellationToken = default)
        => _dbContext.GoodsReceiptNotes.AddAsync(grn, cancellationToken).AsTask();

    public void UpdateGrn(GoodsReceiptNote grn)
        => _dbContext.GoodsReceiptNotes.Update(grn);

    public Task AddPurchaseReturnAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default)
        => _dbContext.PurchaseReturns.AddAsync(purchaseReturn, cancellationToken).AsTask();

    public Task AddStockMovementAsync(StockMovement movement, CancellationToken cancellationToken = default)
        => _dbContext.StockMovements.AddAsync(movement, cancellationToken).AsTask();
}
