/*
 * Declares a table-scoped menu: GetMenuAsync may return null for an outlet and table code, and
 * SubmitOrderAsync sends an order for an outlet.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IDigitalMenuService
{
    Task<DigitalMenuDto?> GetMenuAsync(int outletId, string tableCode, CancellationToken cancellationToken = default);
    Task<DigitalMenuOrderResultDto> SubmitOrderAsync(int outletId, DigitalMenuOrderRequestDto request, CancellationToken cancellationToken = default);
}
