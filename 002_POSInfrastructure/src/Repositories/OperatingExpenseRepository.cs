/*
 * Serves tenant-scoped reads and tracked writes of operating expenses through the EF Core context,
 * using the current user to limit which rows are visible. Expense reads start from ScopedExpenses,
 * which narrows rows to the user's tenant, then drop soft-deleted rows. GetAsync layers optional
 * filters and a capped, newest-first ordering on that base. AddAsync and Update only mark entities
 * in the context, so a later save on the same context is needed to persist them.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public class OperatingExpenseRepository:IOperatingExpenseRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public OperatingExpenseRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Filters by tenant only for a non-super-admin who has a tenant id; super admins and users
    /// without a tenant id get every expense row.
    /// </summary>
    private IQueryable<OperatingExpense> ScopedExpenses()
    {
        return !_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue
            ? _dbContext.OperatingExpenses.Where(x => x.ClientTenantId == _currentUser.ClientTenantId.Value)
            : _dbContext.OperatingExpenses;
    }

    public Task<List<OperatingExpense>> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = ScopedExpenses()
            .Include(x => x.Outlet)
            .Where(x => !x.IsDeleted)
            .AsQueryable();
        // A null, zero or negative OutletId skips outlet filtering entirely.
        if (filter.OutletId is > 0)
        {
            // Wrapping the id in commas keeps 7 from matching 17 or 70, so ",7," matches a CSV
            // stored as ",3,7," but not ",17,".
            var outletMarker = $",{filter.OutletId.Value},";
            // Expenses with an empty outlet CSV match every outlet filter.
            query = query.Where(x => x.OutletId == filter.OutletId || string.IsNullOrEmpty(x.OutletIdsCsv) || x.OutletIdsCsv.Contains(outletMarker));
        }

        if (filter.FromDate.HasValue)
            query = query.Where(x => x.ExpenseDate >= filter.FromDate.Value.Date);
        if (filter.ToDate.HasValue)
        {
            // Extends the end date to its last tick, so a ToDate at 15:00 still includes expenses
            // dated 23:59:59.9999999 that day.
            var toInclusive = filter.ToDate.Value.Date.AddDays(1).AddTicks(-1);
            query = query.Where(x => x.ExpenseDate <= toInclusive);
        }
        if (!string.IsNullOrWhiteSpace(filter.Category))
            query = query.Where(x => x.Category == filter.Category);
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var search = filter.Search.Trim();
            query = query.Where(x =>
                x.Description.Contains(search) ||
                x.VendorName.Contains(search) ||
                x.ReferenceNumber.Contains(search) ||
                x.Notes.Contains(search));
        }

        // Id breaks ties between same-dated expenses, and the clamp turns a Take of 0 into 20 and
        // 10000 into 5000.
        return query
            .OrderByDescending(x => x.ExpenseDate)
            .ThenByDescending(x => x.Id)
            .Take(Math.Clamp(filter.Take, 20, 5000))
            .ToListAsync(cancellationToken);
    }

    public Task<OperatingExpense?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        return ScopedExpenses()
            .Include(x => x.Outlet)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);
    }

    public Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default)
    {
        return _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public Task<List<Outlet>> GetOutletsAsync(CancellationToken cancellationToken = default)
    {
        // Mirrors ScopedExpenses, but for outlets, sorted by name.
        IQueryable<Outlet> query = _currentUser.IsSuperAdmin || !_currentUser.ClientTenantId.HasValue
            ? _dbContext.Outlets
            : _dbContext.Outlets.Where(x => x.ClientTenantId == _currentUser.ClientTenantId.Value);

        return query
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Only starts tracking the entity; no row is written until the context saves.
    /// </summary>
    public Task AddAsync(OperatingExpense expense, CancellationToken cancellationToken = default)
    {
        return _dbContext.OperatingExpenses.AddAsync(expense, cancellationToken).AsTask();
    }

    public void Update(OperatingExpense expense)
    {
        _dbContext.OperatingExpenses.Update(expense);
    }
}
