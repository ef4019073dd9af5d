/*
 * Declares operating expense operations: a filtered query returning a list result DTO, lookup by
 * id that may be null, save from an upsert DTO, and delete by id.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IOperatingExpenseService
{
    Task<OperatingExpenseListResultDto> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default);
    Task<OperatingExpenseDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<OperatingExpenseDto> SaveAsync(OperatingExpenseUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
