/*
 * Declares data access for menu categories: listing with optional client tenant and outlet
 * filters, lookup by id, finding an outlet's client tenant id, and adding, updating and removing a
 * category.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ICategoryRepository
{
    Task<List<Category>> GetAllAsync(int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    Task<Category?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<int?> GetOutletClientTenantIdAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddAsync(Category category, CancellationToken cancellationToken = default);
    void Update(Category category);
    void Remove(Category category);
}
