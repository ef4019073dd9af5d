/*
 * Reads and stages changes to product categories through an Entity Framework Core context,
 * limiting every category read to what the current user may see. Reads start from
 * TenantCategories. It keeps the user's own tenant, or else the tenants of the user's outlets, or
 * else nothing, while super admins see everything and may filter by tenant. GetAllAsync and
 * GetByIdAsync then load each category's outlet, its parent, and its active subcategories and
 * products. AddAsync, Update and Remove only mark changes on the context, and nothing here saves
 * them.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Category repository implementation for managing POS product categories.
/// Handles loading and retrieval of categories with subcategories.
/// </summary>
public class CategoryRepository : ICategoryRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public CategoryRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Yields the distinct tenant ids of the outlets assigned to the user, skipping outlets with no
    /// tenant. It stays a query, so it becomes part of the category filter instead of running on
    /// its own.
    /// </summary>
    private IQueryable<int> OutletTenantIds()
    {
        return _dbContext.Outlets
            .Where(outlet => _currentUser.OutletIds.Contains(outlet.Id) && outlet.ClientTenantId != null)
            .Select(outlet => outlet.ClientTenantId!.Value)
            .Distinct();
    }

    private IQueryable<Category> TenantCategories(int? clientTenantId = null, int? outletId = null)
    {
        var categories = _dbContext.Categories.AsQueryable();

        if (!_currentUser.IsSuperAdmin)
        {
            var userTenantId = _currentUser.ClientTenantId;
            if (userTenantId.HasValue)
            {
                categories = categories.Where(x => x.ClientTenantId == userTenantId);
            }
            else if (_currentUser.OutletIds.Count > 0)
            {
                // Applies when the user has no tenant but has outlets. For example, outlets 3 and
                // 5 both belonging to tenant 7 give all of tenant 7's categories.
                categories = categories.Where(x => x.ClientTenantId != null && OutletTenantIds().Contains(x.ClientTenantId!.Value));
            }
            else
            {
                // A user with neither a tenant nor outlets gets an empty result rather than every
                // category.
                categories = categories.Where(_ => false);
            }
        }

        // The tenant argument only narrows results for super admins, since other users are already
        // limited above. A value of zero or less means no filter.
        if (_currentUser.IsSuperAdmin && clientTenantId.HasValue && clientTenantId.Value > 0)
        {
            categories = categories.Where(x => x.ClientTenantId == clientTenantId);
        }

        if (outletId.HasValue && outletId.Value > 0)
        {
            // For a user who is not a super admin, asking for an outlet they are not assigned to
            // returns no rows.
            categories = _currentUser.IsSuperAdmin
                ? categories.Where(x => x.OutletId == outletId)
                : categories.Where(x => x.OutletId == outletId && _currentUser.OutletIds.Contains(outletId.Value));
        }

        return categories;
    }

    /// <summary>
    /// Retrieves all categories for a client with their subcategories and products.
    /// </summary>
    /// <param name="clientTenantId">The client tenant ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of categories with subcategories and products.</returns>
    public Task<List<Category>> GetAllAsync(int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default)
    {
        // Inactive top-level categories are dropped, and the filtered includes load only active
        // subcategories and products.
        return TenantCategories(clientTenantId, outletId)
            .Where(x => x.IsActive)
            .Include(x => x.Outlet)
            .Include(x => x.ParentCategory)
            .Include(x => x.SubCategories.Where(subCategory => subCategory.IsActive))
            .Include(x => x.Products.Where(product => product.IsActive))
            .OrderBy(x => x.Outlet.Name)
            .ThenBy(x => x.ParentCategoryId)
            .ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Retrieves a specific category by ID with all its relationships.
    /// </summary>
    /// <param name="id">The category ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The category if found, null otherwise.</returns>
    public Task<Category?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        // Unlike GetAllAsync, this does not check IsActive on the category itself, so an inactive
        // category can still be found by id. It returns null when the id falls outside the user's
        // scope.
        return TenantCategories()
            .Include(x => x.Outlet)
            .Include(x => x.ParentCategory)
            .Include(x => x.SubCategories.Where(subCategory => subCategory.IsActive))
            .Include(x => x.Products.Where(product => product.IsActive))
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Returns null both when the outlet is missing or not visible to the user and when the outlet
    /// has no tenant, so callers cannot tell these cases apart.
    /// </summary>
    public Task<int?> GetOutletClientTenantIdAsync(int outletId, CancellationToken cancellationToken = default)
    {
        return _dbContext.Outlets
            .Where(outlet =>
                outlet.Id == outletId &&
                (_currentUser.IsSuperAdmin ||
                    _currentUser.OutletIds.Contains(outlet.Id) ||
                    outlet.ClientTenantId == _currentUser.ClientTenantId))
            .Select(outlet => outlet.ClientTenantId)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Only starts tracking the entity, and the row is written when the context saves.
    /// </summary>
    public Task AddAsync(Category category, CancellationToken cancellationToken = default)
    {
        return _dbContext.Categories.AddAsync(category, cancellationToken).AsTask();
    }

    public void Update(Category category)
    {
        _dbContext.Categories.Update(category);
    }

    public void Remove(Category category)
    {
        _dbContext.Categories.Remove(category);
    }
}
