/*
 * Declares one call returning the dashboard summary DTO, taking only a cancellation token.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IDashboardService
{
    Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default);
}
