/*
 * Declares data access for parked bills, which are identified by Guid and listed per outlet.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IParkedBillRepository
{
    Task<List<ParkedBill>> GetAllAsync(int outletId, CancellationToken cancellationToken = default);
    Task<ParkedBill?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    Task AddAsync(ParkedBill parkedBill, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recall and removal return bool instead of going through Update, so a caller learns whether
    /// its own claim or mark took effect. Each call records the user, staff user, display name and
    /// time.
    /// </summary>
    Task<bool> TryClaimForRecallAsync(Guid id, int? userId, int? staffUserId, string recalledByName, DateTime recalledAt, CancellationToken cancellationToken = default);
    Task<bool> TryMarkRemovedAsync(Guid id, int? userId, int? staffUserId, string removedByName, DateTime removedAt, CancellationToken cancellationToken = default);
    void Update(ParkedBill parkedBill);
}
