/*
 * Declares shift operations keyed by outlet: the current shift, history, lookup by id, open,
 * close, and a check for a usable open shift. Every single-shift method returns a nullable
 * summary.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IShiftService
{
    Task<ShiftSummaryDto?> GetCurrentAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// History returns at most 50 rows unless a caller passes take.
    /// </summary>
    Task<List<ShiftSummaryDto>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto?> OpenAsync(OpenShiftDto request, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto?> CloseAsync(CloseShiftDto request, CancellationToken cancellationToken = default);
    Task<ShiftSummaryDto?> RequireUsableOpenShiftAsync(int outletId, CancellationToken cancellationToken = default);
}
