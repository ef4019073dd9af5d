/*
 * Reads, creates, updates and deletes product categories, mapping entities to DTOs. SaveAsync ties
 * each category to one outlet and one client tenant. It looks up the outlet's tenant, resolves the
 * caller's tenant through ResolveTenantId, and rejects any mismatch before touching the entity.
 * New categories are added to the repository and existing ones are marked updated, and both paths
 * commit through one unit-of-work save.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class CategoryService : ICategoryService
{
    private readonly ICategoryRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;

    public CategoryService(
        ICategoryRepository repository,
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    public async Task<List<CategoryDto>> GetAllAsync(
        int? clientTenantId = null,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        var categories = await _repository.GetAllAsync(clientTenantId, outletId, cancellationToken);
        return categories.Select(x => x.ToDto()).ToList();
    }

    public async Task<CategoryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var category = await _repository.GetByIdAsync(id, cancellationToken);
        return category?.ToDto();
    }

    public async Task<CategoryDto> SaveAsync(CategoryUpsertDto request, CancellationToken cancellationToken = default)
    {
        if (request.OutletId is null)
        {
            throw new BusinessRuleException("Select an outlet for this category.");
        }

        var outletId = request.OutletId.Value;
        var outletTenantId = await _repository.GetOutletClientTenantIdAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("Outlet was not found for this client.");
        // Example: a non-super-admin user of tenant 7 saving to an outlet owned by tenant 9
        // resolves 7 and is rejected. A super admin who sends no tenant resolves 9 and passes.
        var tenantId = ResolveTenantId(request.ClientTenantId, outletTenantId);
        if (tenantId != outletTenantId)
        {
            throw new BusinessRuleException("Category client and outlet do not match.");
        }

        Category category;
        if (request.Id == 0)
        {
            category = new Category
            {
                ClientTenantId = tenantId,
                OutletId = outletId,
                CreatedAt = DateTime.UtcNow
            };
            await _repository.AddAsync(category, cancellationToken);
        }
        else
        {
            category = await _repository.GetByIdAsync(request.Id, cancellationToken)
                ?? throw new BusinessRuleException("Category not found.");
            // A stored category with no client yet passes here and is given tenantId further down
            // by the ??= assignment.
            if (category.ClientTenantId is not null && category.ClientTenantId != tenantId)
            {
                throw new BusinessRuleException("Category client and outlet do not match.");
            }
        }

        // New categories (Id 0) skip this check, and only a direct self-reference is caught here.
        if (request.ParentCategoryId == request.Id && request.Id != 0)
        {
            throw new BusinessRuleException("Category cannot be its own parent.");
        }

        if (request.ParentCategoryId is not null)
        {
            var parent = await _repository.GetByIdAsync(request.ParentCategoryId.Value, cancellationToken)
                ?? throw new BusinessRuleException("Parent category not found.");

            // The parent must belong to the same tenant and the same outlet as the category being
            // saved.
            if (parent.ClientTenantId != tenantId || parent.OutletId != outletId)
            {
                throw new BusinessRuleException("Parent category does not belong to this outlet.");
            }
        }

        category.ClientTenantId ??= tenantId;
        category.OutletId = outletId;
        category.ParentCategoryId = request.ParentCategoryId;
        category.Name = request.Name.Trim();
        category.Description = request.Description?.Trim();
        category.IsActive = request.IsActive;
        category.UpdatedAt = DateTime.UtcNow;

        // New categories were already handed to AddAsync, so only existing ones are marked updated
        // before the single commit.
        if (request.Id != 0)
        {
            _repository.Update(category);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return category.ToDto();
    }

    /// <summary>
    /// Super admins may name a tenant in the request, while everyone else is pinned to their own
    /// tenant. Either side falls back to the outlet's tenant when its value is null.
    /// </summary>
    private int? ResolveTenantId(int? requestTenantId, int outletTenantId)
    {
        return _currentUser.IsSuperAdmin
            ? requestTenantId ?? outletTenantId
            : _currentUser.ClientTenantId ?? outletTenantId;
    }

    /// <summary>
    /// Throws when the id is unknown. Unlike SaveAsync, no tenant comparison is made before
    /// removal.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        var category = await _repository.GetByIdAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Category not found.");

        _repository.Remove(category);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
