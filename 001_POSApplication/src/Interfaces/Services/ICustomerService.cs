/*
 * Declares customer operations over DTOs: list all, lookup by id that can return null, save from
 * an upsert DTO returning a customer, and delete by id.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface ICustomerService
{
    Task<List<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<CustomerDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<CustomerDto> SaveAsync(CustomerUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
