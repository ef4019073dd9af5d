/*
 * Declares shift session data access per outlet. It finds the open shift or the last closed shift
 * for a user or staff user. It loads a shift by id or by its source operation Guid, and returns
 * history and period lists. It also returns the invoices in a shift window and counts open parked
 * bills. Add and Update are the only members that change stored shifts.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IShiftRepository
{
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both user identifiers are nullable, letting a caller pass whichever of userId or staffUserId
    /// applies.
    /// </summary>
    Task<ShiftSession?> GetOpenShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default);
    Task<ShiftSession?> GetLastClosedShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default);
    Task<ShiftSession?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ShiftSession?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default);
    Task<ShiftStaffOpenTarget?> GetStaffOpenTargetAsync(int outletId, int staffUserId, CancellationToken cancellationToken = default);
    Task<string?> GetStaffRoleCodeAsync(int staffUserId, CancellationToken cancellationToken = default);
    Task<List<ShiftSession>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// outletId is nullable here, unlike GetHistoryAsync, and the window is given as UTC bounds.
    /// </summary>
    Task<List<ShiftSession>> GetForPeriodAsync(int? outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both the shift id and an outlet with a UTC range.
    /// </summary>
    Task<List<Invoice>> GetInvoicesAsync(int shiftSessionId, int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    Task<int> GetOpenParkedBillCountAsync(int outletId, int? heldByUserId, int? heldByStaffUserId, CancellationToken cancellationToken = default);
    Task AddAsync(ShiftSession shift, CancellationToken cancellationToken = default);
    void Update(ShiftSession shift);
}
