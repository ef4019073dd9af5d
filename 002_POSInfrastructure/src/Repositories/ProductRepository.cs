/*
 * Reads and stages changes to products, categories, variants, units of measure, variant names and
 * inventory audit entries through an EF Core context, and scopes most reads to what the current
 * user may see. The private Tenant* helpers build the base queries. Super admins see every row,
 * and a user with a tenant id sees that tenant's rows. A user without a tenant id sees the rows of
 * the tenants that own their outlets, and a user with neither sees nothing. The public queries add
 * active, search and include filters on top of these bases. The add, update and remove methods
 * only stage changes, since nothing here calls SaveChanges, so the caller must save.
 */
using System.Linq.Expressions;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class ProductRepository : IProductRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public ProductRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Distinct tenant ids of the user's outlets, skipping outlets with no tenant. It stays an
    /// IQueryable so it is embedded as a subquery in the caller's SQL instead of running on its
    /// own.
    /// </summary>
    private IQueryable<int> OutletTenantIds() => _dbContext.Outlets
        .Where(outlet => _currentUser.OutletIds.Contains(outlet.Id) && outlet.ClientTenantId != null)
        .Select(outlet => outlet.ClientTenantId!.Value)
        .Distinct();

    /// <summary>
    /// Base product query for the current user, following the scoping rules in the overview.
    /// </summary>
    private IQueryable<Product> TenantProducts()
    {
        if (_currentUser.IsSuperAdmin)
        {
            return _dbContext.Products;
        }

        var tenantId = _currentUser.ClientTenantId;
        if (tenantId == null)
        {
            if (_currentUser.OutletIds.Count == 0)
            {
                // An always-false filter returns no rows but keeps a composable IQueryable, so
                // callers can still chain Where and Include on it.
                return _dbContext.Products.Where(_ => false);
            }

            return _dbContext.Products.Where(x => x.ClientTenantId != null && OutletTenantIds().Contains(x.ClientTenantId.Value));
        }

        return _dbContext.Products.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
    }

    /// <summary>
    /// Same scoping rules as TenantProducts, applied to categories.
    /// </summary>
    private IQueryable<Category> TenantCategories()
    {
        if (_currentUser.IsSuperAdmin)
        {
            return _dbContext.Categories;
        }

        var tenantId = _currentUser.ClientTenantId;
        if (tenantId == null)
        {
            if (_currentUser.OutletIds.Count == 0)
            {
                return _dbContext.Categories.Where(_ => false);
            }

            return _dbContext.Categories.Where(x => x.ClientTenantId != null && OutletTenantIds().Contains(x.ClientTenantId.Value));
        }

        return _dbContext.Categories.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
    }

    /// <summary>
    /// Same scoping rules as TenantProducts, applied to variants.
    /// </summary>
    private IQueryable<ProductVariant> TenantVariants()
    {
        if (_currentUser.IsSuperAdmin)
        {
            return _dbContext.ProductVariants;
        }

        var tenantId = _currentUser.ClientTenantId;
        if (tenantId == null)
        {
            if (_currentUser.OutletIds.Count == 0)
            {
                return _dbContext.ProductVariants.Where(_ => false);
            }

            return _dbContext.ProductVariants.Where(x => x.ClientTenantId != null && OutletTenantIds().Contains(x.ClientTenantId.Value));
        }

        return _dbContext.ProductVariants.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
    }

    /// <summary>
    /// Units follow different rules from the other helpers. A user without a tenant id gets every
    /// unit, whatever their outlets. A user with a tenant id gets that tenant's units plus the
    /// shared units whose tenant is null.
    /// </summary>
    private IQueryable<ProductUom> TenantUoms()
    {
        if (_currentUser.IsSuperAdmin)
        {
            return _dbContext.ProductUoms;
        }

        var tenantId = _currentUser.ClientTenantId;
        if (tenantId == null)
        {
            return _dbContext.ProductUoms;
        }

        return _dbContext.ProductUoms.Where(x => x.ClientTenantId == _currentUser.ClientTenantId || x.ClientTenantId == null);
    }

    public async Task<List<Product>> GetAllAsync(
        string? search = null,
        int? categoryId = null,
        int? clientTenantId = null,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        // Drops inactive products and products whose category is missing or inactive. The filtered
        // Include loads only active variants into each product's Variants collection.
        var query = TenantProducts()
            .Where(x => x.IsActive && x.Category != null && x.Category.IsActive)
            .Include(x => x.Category)
                .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .AsQueryable();

        // The tenant argument is honoured only for super admins, because other users are already
        // narrowed by TenantProducts.
        if (_currentUser.IsSuperAdmin && clientTenantId.HasValue)
        {
            query = query.Where(x => x.ClientTenantId == clientTenantId);
        }

        if (outletId.HasValue)
        {
            // Outlet membership is taken from the product's category, not from the product itself.
            query = query.Where(x => x.Category != null && x.Category.OutletId == outletId);
        }

        // A product matches on a substring of its own name or codes, or of any active variant's
        // name or barcodes.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(x =>
                x.Name.Contains(search) ||
                x.Barcode.Contains(search) ||
                x.UniversalBarcode.Contains(search) ||
                x.ProductCode.Contains(search) ||
                x.Variants.Any(variant => variant.IsActive &&
                    (variant.Name.Contains(search) ||
                     variant.Barcode.Contains(search) ||
                     variant.UniversalBarcode.Contains(search))));
        }

        if (categoryId.HasValue)
        {
            // Reaches one level down the category tree. For example, categoryId 5 matches products
            // in category 5 and in any category whose parent is 5, but not in that category's
            // children.
            query = query.Where(x => x.CategoryId == categoryId || x.Category.ParentCategoryId == categoryId);
        }

        return await query.OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike the list and barcode queries, this one does not filter on IsActive, so inactive
    /// products within scope are still returned. Only their active variants are loaded.
    /// </summary>
    public Task<Product?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return TenantProducts()
            .Include(x => x.Category)
                .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Matches either a product's own barcodes or those of one of its active variants. With no
    /// ordering, the row returned when several products match is not determined.
    /// </summary>
    public Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        return TenantProducts()
            .Where(x => x.IsActive && x.Category != null && x.Category.IsActive)
            .Include(x => x.Category)
                .ThenInclude(x => x!.Outlet)
            .Include(x => x.Variants.Where(variant => variant.IsActive))
            .FirstOrDefaultAsync(
                x => x.Barcode == barcode ||
                     x.UniversalBarcode == barcode ||
                     x.Variants.Any(v => v.IsActive && (v.Barcode == barcode || v.UniversalBarcode == barcode)),
                cancellationToken);
    }

    public Task<List<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        return TenantCategories()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Not tenant-scoped: every active variant name is returned to every user.
    /// </summary>
    public Task<List<ProductVariantName>> GetVariantNamesAsync(CancellationToken cancellationToken = default)
    {
        return _dbContext.ProductVariantNames
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    public Task<List<ProductUom>> GetUomsAsync(CancellationToken cancellationToken = default)
    {
        return TenantUoms()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Looks the unit up within the TenantUoms scope but, unlike GetUomsAsync, returns inactive
    /// units too.
    /// </summary>
    public Task<ProductUom?> GetUomAsync(int id, CancellationToken cancellationToken = default)
    {
        return TenantUoms().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public Task AddUomAsync(ProductUom uom, CancellationToken cancellationToken = default)
    {
        return _dbContext.ProductUoms.AddAsync(uom, cancellationToken).AsTask();
    }

    /// <summary>
    /// Checks the given tenant rather than the current user's scope, first among products and then
    /// among variants. A null tenant id is compared with rows whose tenant is null.
    /// excludeProductId skips one product and all its variants, so re-saving a product with its own
    /// barcode does not count as a clash.
    /// </summary>
    public async Task<bool> BarcodeExistsAsync(string barcode, int? clientTenantId, int excludeProductId = 0, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return false;
        }

        var productExists = await _dbContext.Products.AnyAsync(
            x => x.ClientTenantId == clientTenantId &&
                 (x.Barcode == barcode || x.UniversalBarcode == barcode) &&
                 x.Id != excludeProductId,
            cancellationToken);

        if (productExists)
        {
            return true;
        }

        return await _dbContext.ProductVariants.AnyAsync(
            x => x.ClientTenantId == clientTenantId &&
                 (x.Barcode == barcode || x.UniversalBarcode == barcode) &&
                 x.ProductId != excludeProductId,
            cancellationToken);
    }

    /// <summary>
    /// Returns the highest nine-digit, all-numeric barcode among the tenant's products and
    /// variants, or null if there is none. Since every candidate has exactly nine digits, string
    /// order matches numeric order. For example, "000000120" sorts above "000000099". The bracket
    /// pattern follows SQL Server LIKE syntax.
    /// </summary>
    public Task<string?> GetLastGeneratedBarcodeAsync(int? clientTenantId, CancellationToken cancellationToken = default)
    {
        return _dbContext.Products
            .Where(x =>
                x.ClientTenantId == clientTenantId &&
                x.Barcode.Length == 9 &&
                EF.Functions.Like(x.Barcode, "[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]"))
            .Select(x => x.Barcode)
            .Concat(_dbContext.ProductVariants
                .Where(x =>
                    x.ClientTenantId == clientTenantId &&
                    x.Barcode.Length == 9 &&
                    EF.Functions.Like(x.Barcode, "[0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]"))
                .Select(x => x.Barcode))
            .OrderByDescending(x => x)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Whitespace is trimmed before the lookup, so "  Red " and "Red" count as the same name, and a
    /// blank name is ignored.
    /// </summary>
    public async Task AddVariantNameIfMissingAsync(string name, CancellationToken cancellationToken = default)
    {
        var normalizedName = name.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return;
        }

        // Checking Local first catches names added earlier but not yet saved, so repeated calls
        // before SaveChanges do not stage duplicates.
        var exists = _dbContext.ProductVariantNames.Local.Any(x => x.Name == normalizedName) ||
                     await _dbContext.ProductVariantNames.AnyAsync(x => x.Name == normalizedName, cancellationToken);

        if (!exists)
        {
            await _dbContext.ProductVariantNames.AddAsync(new ProductVariantName
            {
                Name = normalizedName,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Only staged; the entry is written when the caller saves.
    /// </summary>
    public Task AddInventoryAuditAsync(InventoryAuditLog auditLog, CancellationToken cancellationToken = default)
    {
        return _dbContext.Set<InventoryAuditLog>().AddAsync(auditLog, cancellationToken).AsTask();
    }

    /// <summary>
    /// Applies the same scoping rules as the Tenant* helpers, written inline for the audit log.
    /// </summary>
    public Task<List<InventoryAuditLog>> GetInventoryAuditAsync(int take = 100, CancellationToken cancellationToken = default)
    {
        IQueryable<InventoryAuditLog> query = _dbContext.Set<InventoryAuditLog>();

        if (!_currentUser.IsSuperAdmin)
        {
            if (_currentUser.ClientTenantId.HasValue)
            {
                query = query.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
            }
            else if (_currentUser.OutletIds.Count == 0)
            {
                query = query.Where(_ => false);
            }
            else
            {
                var outletTenantIds = OutletTenantIds();
                // In this branch, entries with a null tenant never match, because no outlet tenant
                // id is null.
                query = query.Where(x => outletTenantIds.Any(id => id == x.ClientTenantId));
            }
        }

        // Newest first, with Id breaking ties between entries that share a CreatedAt. take is
        // clamped to the range 20 to 500, so 5 yields 20 rows and 1000 yields 500.
        return query
            .Include(x => x.Product)
            .Include(x => x.ProductVariant)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(take, 20, 500))
            .ToListAsync(cancellationToken);
    }

    public Task AddAsync(Product product, CancellationToken cancellationToken = default)
    {
        return _dbContext.Products.AddAsync(product, cancellationToken).AsTask();
    }

    /// <summary>
    /// DbSet.Update starts tracking the product and the entities reachable from it. Those with a
    /// key value are marked modified and the rest are marked added.
    /// </summary>
    public void Update(Product product)
    {
        _dbContext.Products.Update(product);
    }

    /// <summary>
    /// Only marks the product for deletion; the row is removed when the caller saves.
    /// </summary>
    public void Remove(Product product)
    {
        _dbContext.Products.Remove(product);
    }
}
