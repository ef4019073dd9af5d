/*
 * Declares async operations on parked bills: listing an outlet's bills, creating and updating from
 * one upsert DTO, recalling and deleting. Bills are keyed by Guid, not int.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IParkedBillService
{
    Task<List<ParkedBillDto>> GetAllAsync(int outletId, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> CreateAsync(UpsertParkedBillDto request, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> UpdateAsync(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken = default);
    Task<ParkedBillDto> RecallAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
