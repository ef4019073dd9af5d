/*
 * Reads and writes parked bills through an EF Core context, narrowing bill queries to the caller's
 * client tenant unless the caller is a super admin or has no tenant. Listing and single-bill
 * lookups go through that scoped query and load the customer, items, products and variants. Adds
 * and updates are only staged in the context and need a later save. Recall and removal instead run
 * an immediate conditional UPDATE that succeeds only while the bill is still Open, so competing
 * callers get one winner.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Read/write access for the parked-bills register.
/// </summary>
public class ParkedBillRepository : IParkedBillRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public ParkedBillRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Super admins and users without a tenant id see every tenant's bills. A user of tenant 7 sees
    /// only rows whose ClientTenantId is 7.
    /// </summary>
    private IQueryable<ParkedBill> ScopedParkedBills()
    {
        if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue)
        {
            return _dbContext.ParkedBills
                .Where(x => x.ClientTenantId == _currentUser.ClientTenantId);
        }

        return _dbContext.ParkedBills;
    }

    /// <summary>
    /// Returns only the outlet's Open bills, newest parked first. Items is included twice so that
    /// both Product and ProductVariant get loaded.
    /// </summary>
    public Task<List<ParkedBill>> GetAllAsync(int outletId, CancellationToken cancellationToken = default)
    {
        return ScopedParkedBills()
            .Include(x => x.Customer)
            .Include(x => x.Items)
                .ThenInclude(x => x.Product)
            .Include(x => x.Items)
                .ThenInclude(x => x.ProductVariant)
            .Where(x => x.OutletId == outletId && x.Status == "Open")
            .OrderByDescending(x => x.ParkedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Has no status filter, so Recalled and Removed bills are returned too. Yields null both when
    /// the id is absent and when the bill belongs to another tenant.
    /// </summary>
    public Task<ParkedBill?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return ScopedParkedBills()
            .Include(x => x.Customer)
            .Include(x => x.Items)
                .ThenInclude(x => x.Product)
            .Include(x => x.Items)
                .ThenInclude(x => x.ProductVariant)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    /// <summary>
    /// Outlets are read straight from the context without the tenant scope.
    /// </summary>
    public Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default)
    {
        return _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);
    }

    /// <summary>
    /// Only starts tracking the bill; nothing is written until the context saves.
    /// </summary>
    public Task AddAsync(ParkedBill parkedBill, CancellationToken cancellationToken = default)
    {
        return _dbContext.ParkedBills.AddAsync(parkedBill, cancellationToken).AsTask();
    }

    /// <summary>
    /// True only if this call moved the bill from Open to Recalled. False if it is missing or
    /// another call already recalled or removed it.
    /// </summary>
    public Task<bool> TryClaimForRecallAsync(
        Guid id,
        int? userId,
        int? staffUserId,
        string recalledByName,
        DateTime recalledAt,
        CancellationToken cancellationToken = default)
    {
        return TryUpdateStatusAsync(
            id, "Recalled", userId, staffUserId, recalledByName, recalledAt, cancellationToken);
    }

    /// <summary>
    /// Removal records its actor in the same RecalledBy columns as a recall.
    /// </summary>
    public Task<bool> TryMarkRemovedAsync(
        Guid id,
        int? userId,
        int? staffUserId,
        string removedByName,
        DateTime removedAt,
        CancellationToken cancellationToken = default)
    {
        return TryUpdateStatusAsync(
            id, "Removed", userId, staffUserId, removedByName, removedAt, cancellationToken);
    }

    /// <summary>
    /// Stages the bill as modified; it is written on the next save.
    /// </summary>
    public void Update(ParkedBill parkedBill) => _dbContext.ParkedBills.Update(parkedBill);

    private async Task<bool> TryUpdateStatusAsync(
        Guid id,
        string status,
        int? userId,
        int? staffUserId,
        string actorName,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        // Requiring Status = Open makes this a check-and-set. If two tills recall one bill
        // together, the first flips it to Recalled and the second matches no row.
        const string sql = @"
UPDATE ParkedBills
SET Status = {1},
    RecalledByUserId = {2},
    RecalledByStaffUserId = {3},
    RecalledByName = {4},
    UpdatedAt = {5}
WHERE Id = {0} AND Status = {6};";

        // ExecuteSqlRawAsync sends {0}..{6} as parameters, not spliced text; a null user id is
        // sent as SQL NULL. This runs at once and bypasses the change tracker, so tracked copies
        // of the bill keep their old Status.
        var affected = await _dbContext.Database.ExecuteSqlRawAsync(
            sql,
            new object?[]
            {
                id,
                status,
                userId,
                staffUserId,
                actorName,
                utcNow,
                "Open",
            },
            cancellationToken);

        // One matched row gives true; zero rows gives false.
        return affected > 0;
    }
}
