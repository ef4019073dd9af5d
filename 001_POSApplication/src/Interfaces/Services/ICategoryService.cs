/*
 * Declares category operations over DTOs: listing with optional tenant and outlet filters, lookup
 * by id that may return null, SaveAsync taking an upsert DTO, and delete by id.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ICategoryService
{
    Task<List<CategoryDto>> GetAllAsync(int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    Task<CategoryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<CategoryDto> SaveAsync(CategoryUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
