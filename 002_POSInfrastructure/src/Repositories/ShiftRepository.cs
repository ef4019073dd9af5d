/*
 * Reads and stages point-of-sale shift sessions through EF Core, limiting each query to the
 * current user's tenant unless the user is a super admin or has no tenant id. Most lookups start
 * from ScopedShifts or ScopedInvoices and load the outlet and reconciliation lines with the shift.
 * Staff checks run raw SQL on the context's own connection and join any open EF transaction, so
 * they see rows written earlier in that transaction. AddAsync and Update only track changes, so
 * the caller must save through the context. Shift and parked-bill owner matching gives a staff
 * user id precedence over the plain user id.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using System.Collections.Generic;
using System.Linq;

namespace POS.Infrastructure.Repositories
{
    public class ShiftRepository : IShiftRepository
    {
        private readonly PosDbContext _dbContext;
        private readonly ICurrentUserContext _currentUser;

        public ShiftRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
        {
            _dbContext = dbContext;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Returns the whole set when the caller is a super admin or has no tenant id, so a user
        /// without a tenant sees every tenant's shifts; otherwise it filters on ClientTenantId.
        /// </summary>
        private IQueryable<ShiftSession> ScopedShifts() =>
            _currentUser.IsSuperAdmin || !_currentUser.ClientTenantId.HasValue
                ? _dbContext.ShiftSessions
                : _dbContext.ShiftSessions.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);

        /// <summary>
        /// Same tenant rule as ScopedShifts, applied to invoices.
        /// </summary>
        private IQueryable<Invoice> ScopedInvoices() =>
            _currentUser.IsSuperAdmin || !_currentUser.ClientTenantId.HasValue
                ? _dbContext.Invoices
                : _dbContext.Invoices.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);

        /// <summary>
        /// Reads the outlet straight from the context, without the tenant filter that the shift
        /// queries use.
        /// </summary>
        public Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default) =>
            _dbContext.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);

        /// <summary>
        /// With staffUserId set, only shifts opened by that staff user match; without it, a shift
        /// matches only if it has no staff opener and its OpenedByUserId equals userId, e.g. userId
        /// 7 matches OpenedByUserId 7 with OpenedByStaffUserId null. There is no ordering, so if
        /// several open shifts match, the database decides which one comes first.
        /// </summary>
        public Task<ShiftSession?> GetOpenShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default) =>
            ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines).FirstOrDefaultAsync(x =>
                x.OutletId == outletId &&
                x.ClosedAt == null &&
                (staffUserId.HasValue ? x.OpenedByStaffUserId == staffUserId : x.OpenedByStaffUserId == null && x.OpenedByUserId == userId), cancellationToken);

        /// <summary>
        /// Uses the same owner rule over closed shifts and takes the newest ClosedAt; no Include,
        /// so Outlet and ReconciliationLines stay unloaded.
        /// </summary>
        public Task<ShiftSession?> GetLastClosedShiftAsync(int outletId, int? userId, int? staffUserId, CancellationToken cancellationToken = default) =>
            ScopedShifts()
                .Where(x =>
                    x.OutletId == outletId &&
                    x.ClosedAt != null &&
                    (staffUserId.HasValue ? x.OpenedByStaffUserId == staffUserId : x.OpenedByStaffUserId == null && x.OpenedByUserId == userId))
                .OrderByDescending(x => x.ClosedAt)
                .FirstOrDefaultAsync(cancellationToken);

        /// <summary>
        /// Returns null both when the id does not exist and when the shift belongs to another
        /// tenant.
        /// </summary>
        public Task<ShiftSession?> GetByIdAsync(int id, CancellationToken cancellationToken = default) =>
            ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines).FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        public Task<ShiftSession?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default) =>
            ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines).FirstOrDefaultAsync(x => x.SourceOperationId == operationId, cancellationToken);

        /// <summary>
        /// Returns a row only if the staff user and their role are active, the user is assigned to
        /// the outlet, and the user or the outlet is in the caller's tenant; otherwise null.
        /// Because of the filter, the returned IsActive is always true.
        /// </summary>
        public async Task<ShiftStaffOpenTarget?> GetStaffOpenTargetAsync(int outletId, int staffUserId, CancellationToken cancellationToken = default)
        {
            // The command is disposed in the finally block, but a connection opened here is left
            // open for the context.
            var command = _dbContext.Database.GetDbConnection().CreateCommand();
            try
            {
                command.CommandText = """
SELECT TOP (1)
       su.Id,
       su.FullName,
       r.Code AS RoleCode,
       r.Name AS RoleName,
       su.IsActive
FROM dbo.StaffUsers su
INNER JOIN dbo.Roles r ON r.Id = su.RoleId
INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
WHERE su.Id = @StaffUserId
  AND suo.OutletId = @OutletId
  AND su.IsActive = 1
  AND r.IsActive = 1
  AND (@ClientTenantId IS NULL OR su.ClientTenantId = @ClientTenantId OR o.ClientTenantId = @ClientTenantId);
""";
                command.CommandType = CommandType.Text;
                AddParameter(command, "@StaffUserId", staffUserId);
                AddParameter(command, "@OutletId", outletId);
                // DBNull for super admins or users without a tenant makes the @ClientTenantId IS
                // NULL branch accept every row.
                AddParameter(command, "@ClientTenantId", _currentUser.IsSuperAdmin ? (object)DBNull.Value : _currentUser.ClientTenantId ?? (object)DBNull.Value);

                // Opening through the context rather than the raw connection keeps EF aware of the
                // connection's state.
                if (command.Connection?.State != ConnectionState.Open)
                {
                    await _dbContext.Database.OpenConnectionAsync(cancellationToken);
                }

                // SQL Server rejects a command on a connection with a pending local transaction
                // unless the command is enlisted in it, so the command joins the context's
                // transaction.
                if (_dbContext.Database.CurrentTransaction != null)
                {
                    command.Transaction = _dbContext.Database.CurrentTransaction.GetDbTransaction();
                }

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    return null;
                }

                // Columns are read by name, so their order in the SELECT list does not matter.
                return new ShiftStaffOpenTarget(
                    reader.GetInt32(reader.GetOrdinal("Id")),
                    reader.GetString(reader.GetOrdinal("FullName")),
                    reader.GetString(reader.GetOrdinal("RoleCode")),
                    reader.GetString(reader.GetOrdinal("RoleName")),
                    reader.GetBoolean(reader.GetOrdinal("IsActive")));
            }
            finally
            {
                await command.DisposeAsync();
            }
        }

        /// <summary>
        /// Unlike GetStaffOpenTargetAsync, this query does not check whether the user or the role
        /// is active, and the tenant test covers only the staff row.
        /// </summary>
        public async Task<string?> GetStaffRoleCodeAsync(int staffUserId, CancellationToken cancellationToken = default)
        {
            var command = _dbContext.Database.GetDbConnection().CreateCommand();
            try
            {
                command.CommandText = """
SELECT TOP (1) r.Code
FROM dbo.StaffUsers staff
INNER JOIN dbo.Roles r ON r.Id = staff.RoleId
WHERE staff.Id = @StaffUserId
  AND (@ClientTenantId IS NULL OR staff.ClientTenantId = @ClientTenantId);
""";
                AddParameter(command, "@StaffUserId", staffUserId);
                AddParameter(command, "@ClientTenantId", _currentUser.IsSuperAdmin ? (object)DBNull.Value : _currentUser.ClientTenantId ?? (object)DBNull.Value);

                if (command.Connection?.State != ConnectionState.Open)
                {
                    await _dbContext.Database.OpenConnectionAsync(cancellationToken);
                }

                if (_dbContext.Database.CurrentTransaction != null)
                {
                    command.Transaction = _dbContext.Database.CurrentTransaction.GetDbTransaction();
                }

                var result = await command.ExecuteScalarAsync(cancellationToken);
                // ExecuteScalar gives null when no row comes back and DBNull when Code is NULL;
                // both become null.
                return result is null or DBNull ? null : Convert.ToString(result);
            }
            finally
            {
                await command.DisposeAsync();
            }
        }

        /// <summary>
        /// take is clamped to 10..200, e.g. 5 becomes 10, 500 becomes 200, and 50 stays 50.
        /// </summary>
        public Task<List<ShiftSession>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default) =>
            ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines).Where(x => x.OutletId == outletId)
                .OrderByDescending(x => x.OpenedAt).Take(Math.Clamp(take, 10, 200)).ToListAsync(cancellationToken);

        /// <summary>
        /// This is an overlap test: a shift is included if it opened by toUtc and is still open or
        /// closed at or after fromUtc. For a window from 08:00 to 12:00, a shift from 06:00 to
        /// 09:00 is included and one opened at 13:00 is not. A null or non-positive outletId means
        /// all outlets.
        /// </summary>
        public Task<List<ShiftSession>> GetForPeriodAsync(int? outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
            ScopedShifts().Include(x => x.Outlet).Include(x => x.ReconciliationLines)
                .Where(x =>
                    (!outletId.HasValue || outletId <= 0 || x.OutletId == outletId) &&
                    x.OpenedAt <= toUtc &&
                    (x.ClosedAt == null || x.ClosedAt >= fromUtc))
                .OrderBy(x => x.OpenedAt)
                .ToListAsync(cancellationToken);

        /// <summary>
        /// Matches invoices by outlet and shift id within the tenant scope, with payments loaded.
        /// </summary>
        public Task<List<Invoice>> GetInvoicesAsync(int shiftSessionId, int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default) =>
            ScopedInvoices()
                .Include(x => x.Payments)
                .Where(x => x.OutletId == outletId && x.ShiftSessionId == shiftSessionId)
                .ToListAsync(cancellationToken);

        public Task<int> GetOpenParkedBillCountAsync(int outletId, int? heldByUserId, int? heldByStaffUserId, CancellationToken cancellationToken = default)
        {
            // Applies the same tenant rule as ScopedShifts inline, because parked bills have no
            // scoped helper.
            IQueryable<ParkedBill> parkedBills = _currentUser.IsSuperAdmin || !_currentUser.ClientTenantId.HasValue
                ? _dbContext.ParkedBills
                : _dbContext.ParkedBills.Where(x => x.ClientTenantId == _currentUser.ClientTenantId);

            // Counts bills with the literal status "Open", using the same staff-over-user owner
            // rule as the shift lookups.
            return parkedBills.CountAsync(x =>
                x.OutletId == outletId &&
                x.Status == "Open" &&
                (heldByStaffUserId.HasValue ? x.HeldByStaffUserId == heldByStaffUserId : x.HeldByStaffUserId == null && x.HeldByUserId == heldByUserId), cancellationToken);
        }

        /// <summary>
        /// Only marks the shift as Added; the insert happens when the context saves.
        /// </summary>
        public Task AddAsync(ShiftSession shift, CancellationToken cancellationToken = default) => _dbContext.ShiftSessions.AddAsync(shift, cancellationToken).AsTask();
        public void Update(ShiftSession shift) => _dbContext.ShiftSessions.Update(shift);

        /// <summary>
        /// The parameter is created by the command, so its type comes from the provider; callers
        /// pass DBNull.Value for SQL NULL.
        /// </summary>
        private static void AddParameter(IDbCommand command, string name, object? value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
