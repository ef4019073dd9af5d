/*
 * Reads and changes dining tables and their orders through Entity Framework Core, with every query
 * limited to what the current user may see. Two private builders, VisibleTables and VisibleOrders,
 * apply that limit, and every public read and conditional update starts from one of them. External
 * QR orders move between status values through single UPDATE statements that succeed only while
 * the row is still in the expected state, and the returned boolean tells the caller whether its
 * change won. KOT numbers come from a stored procedure. Numbers issued offline are folded back
 * into the outlet's series by a serializable SQL batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

/// <summary>
/// Keeps no state besides the context and the user. Reads and added orders live in the context's
/// change tracker, and nothing in this class calls SaveChanges.
/// </summary>
public class TableOrderRepository : ITableOrderRepository
{
    private readonly PosDbContext _dbContext;
    private readonly ICurrentUserContext _currentUser;

    public TableOrderRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
    {
        _dbContext = dbContext;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Scope rules, checked in order: a super admin sees every table, and a user with outlet ids
    /// sees only those outlets. Otherwise a tenant id above zero limits tables to that tenant's
    /// outlets. A null or zero tenant id gets an always-false filter, so queries return no rows
    /// rather than everything.
    /// </summary>
    private IQueryable<DiningTable> VisibleTables()
    {
        var query = _dbContext.DiningTables.AsQueryable();
        if (_currentUser.IsSuperAdmin)
        {
            return query;
        }
        if (_currentUser.OutletIds.Count > 0)
        {
            return query.Where(table => _currentUser.OutletIds.Contains(table.OutletId));
        }
        return _currentUser.ClientTenantId is > 0
            ? query.Where(table => table.Outlet != null && table.Outlet.ClientTenantId == _currentUser.ClientTenantId)
            : query.Where(_ => false);
    }

    /// <summary>
    /// Uses the same three rules as VisibleTables, reached through the order's table. Orders with
    /// no DiningTable stay hidden from everyone except a super admin.
    /// </summary>
    private IQueryable<TableOrder> VisibleOrders()
    {
        var query = _dbContext.TableOrders.AsQueryable();
        if (_currentUser.IsSuperAdmin)
        {
            return query;
        }
        if (_currentUser.OutletIds.Count > 0)
        {
            return query.Where(order => order.DiningTable != null && _currentUser.OutletIds.Contains(order.DiningTable.OutletId));
        }
        return _currentUser.ClientTenantId is > 0
            ? query.Where(order => order.DiningTable != null && order.DiningTable.Outlet != null && order.DiningTable.Outlet.ClientTenantId == _currentUser.ClientTenantId)
            : query.Where(_ => false);
    }

    /// <summary>
    /// Loads active tables sorted by section, then code, each with only its open orders (ClosedAt
    /// null) plus their items' product and variant. The filtered Include appears twice with an
    /// identical filter because each of the two paths needs its own chain. EF Core rejects
    /// different filters on the same navigation.
    /// </summary>
    public Task<List<DiningTable>> GetTablesAsync(CancellationToken cancellationToken = default)
        => VisibleTables()
            .Include(table => table.Orders
                .Where(order => order.ClosedAt == null))
            .ThenInclude(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(table => table.Orders
                .Where(order => order.ClosedAt == null))
            .ThenInclude(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .Where(table => table.IsActive)
            .OrderBy(table => table.Section)
            .ThenBy(table => table.Code)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Lists orders from the QR menu, meaning OrderSource "QR" or AssignedTo "QR Menu". Results run
    /// from the newest UpdatedAt down, with Id breaking ties, and are capped at take rows.
    /// </summary>
    public Task<List<TableOrder>> GetExternalOrdersAsync(string status, int take, CancellationToken cancellationToken = default)
    {
        var query = VisibleOrders()
            .Include(order => order.DiningTable)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .Where(order => order.OrderSource == "QR" || order.AssignedTo == "QR Menu");

        // An empty status or "All" keeps every order. "Completed" means closed, which also matches
        // rejected orders because rejecting sets ClosedAt. Any other value, such as "Accepted", is
        // compared with ExternalOrderStatus.
        if (!string.IsNullOrWhiteSpace(status) && !status.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            query = status.Equals("Completed", StringComparison.OrdinalIgnoreCase)
                ? query.Where(order => order.ClosedAt != null)
                : query.Where(order => order.ExternalOrderStatus == status);
        }

        return query
            .OrderByDescending(order => order.UpdatedAt)
            .ThenByDescending(order => order.Id)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the first active visible table with this code. Without an outletId above zero, the
    /// match spans every visible outlet and no ordering decides which row comes back.
    /// </summary>
    public Task<DiningTable?> GetTableByCodeAsync(string code, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var query = VisibleTables().Where(table => table.Code == code && table.IsActive);
        if (outletId is > 0)
        {
            query = query.Where(table => table.OutletId == outletId.Value);
        }

        return query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Picks one open order for a table code when the table has several.
    /// </summary>
    public Task<TableOrder?> GetActiveOrderAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var query = VisibleOrders()
            .Include(order => order.DiningTable)!
            .ThenInclude(table => table!.Outlet)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .Where(order => order.DiningTable != null && order.DiningTable.Code == tableCode && order.ClosedAt == null);

        if (outletId is > 0)
        {
            query = query.Where(order => order.DiningTable!.OutletId == outletId.Value);
        }

        // Sort keys: New QR orders go last, then POS orders come before others, then the oldest
        // StartedAt wins. Example: a POS order started 12:10, an accepted QR order started 12:00
        // and a New QR order started 11:50 yield the POS order. If only the New QR order were
        // open, it would still be returned.
        return query
            .OrderBy(order => order.ExternalOrderStatus == "New" && (order.OrderSource == "QR" || order.AssignedTo == "QR Menu") ? 1 : 0)
            .ThenBy(order => order.OrderSource == "POS" ? 0 : 1)
            .ThenBy(order => order.StartedAt)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// This read is tracked, so edits to the returned order are written by the context's next
    /// SaveChanges. A missing or hidden id gives null.
    /// </summary>
    public Task<TableOrder?> GetOrderByIdAsync(int orderId, CancellationToken cancellationToken = default)
        => VisibleOrders()
            .Include(order => order.DiningTable)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .FirstOrDefaultAsync(order => order.Id == orderId, cancellationToken);

    /// <summary>
    /// Read without tracking: callers take only the id, and then read the order again after its
    /// status has changed in SQL, which a tracked copy would hide.
    /// </summary>
    public Task<TableOrder?> GetPendingExternalOrderByTableCodeAsync(string tableCode, CancellationToken cancellationToken = default)
        => VisibleOrders()
            .AsNoTracking()
            .Include(order => order.DiningTable)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .Where(order => order.DiningTable != null
                            && order.DiningTable.Code == tableCode
                            && order.ClosedAt == null
                            && order.ExternalOrderStatus == "New"
                            && (order.OrderSource == "QR" || order.AssignedTo == "QR Menu"))
            .OrderBy(order => order.StartedAt)
            .ThenBy(order => order.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Finds the open order on the same table that another order can merge into. It skips the
    /// source order itself and any order still New or already Rejected. Preference goes to a POS
    /// order first, then the earliest AcceptedAt (StartedAt when AcceptedAt is null), then the
    /// lowest Id.
    /// </summary>
    public Task<TableOrder?> GetMergeTargetOrderAsync(int diningTableId, int sourceOrderId, CancellationToken cancellationToken = default)
        => VisibleOrders()
            .Include(order => order.DiningTable)
            .Include(order => order.Items)
            .ThenInclude(item => item.Product)
            .Include(order => order.Items)
            .ThenInclude(item => item.ProductVariant)
            .Where(order => order.DiningTableId == diningTableId
                            && order.Id != sourceOrderId
                            && order.ClosedAt == null
                            && order.ExternalOrderStatus != "New"
                            && order.ExternalOrderStatus != "Rejected")
            .OrderBy(order => order.OrderSource == "POS" ? 0 : 1)
            .ThenBy(order => order.AcceptedAt ?? order.StartedAt)
            .ThenBy(order => order.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// True when any open order exists on the table, whatever its source or status.
    /// </summary>
    public Task<bool> HasActiveOrderForTableAsync(int diningTableId, CancellationToken cancellationToken = default)
        => VisibleOrders().AnyAsync(order => order.DiningTableId == diningTableId && order.ClosedAt == null, cancellationToken);

    /// <summary>
    /// Moves a visible, open QR order from New to Accepted in one UPDATE whose WHERE clause is the
    /// state check. If two staff accept at once, the second UPDATE finds the status no longer New
    /// and changes zero rows. It also writes both OrderSource and AssignedTo, so the two QR markers
    /// agree afterwards.
    /// </summary>
    public async Task<bool> TryAcceptExternalOrderAsync(int orderId, DateTime acceptedAt, CancellationToken cancellationToken = default)
    {
        // Stays an IQueryable, so the visibility rule becomes a subquery inside the same UPDATE
        // instead of an id list loaded first.
        var accessibleOrderIds = VisibleOrders().Select(order => order.Id);
        var affectedRows = await _dbContext.TableOrders
            .Where(order => accessibleOrderIds.Contains(order.Id)
                            && order.Id == orderId
                            && order.ClosedAt == null
                            && (order.OrderSource == "QR" || order.AssignedTo == "QR Menu")
                            && order.ExternalOrderStatus == "New")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(order => order.ExternalOrderStatus, _ => "Accepted")
                .SetProperty(order => order.OrderSource, _ => "QR")
                .SetProperty(order => order.AssignedTo, _ => "QR Menu")
                .SetProperty(order => order.AcceptedAt, _ => acceptedAt)
                .SetProperty(order => order.UpdatedAt, _ => acceptedAt),
                cancellationToken);
        // Exactly one row means this call made the change. Zero means the order is missing,
        // hidden, closed, not from QR or no longer New. ExecuteUpdate bypasses the change tracker,
        // so an already tracked copy of the order keeps its old values.
        return affectedRows == 1;
    }

    /// <summary>
    /// Uses the same guarded transition as accepting, but to Rejected. Setting ClosedAt removes the
    /// order from every open-order query here and makes it match the "Completed" filter of the
    /// external list.
    /// </summary>
    public async Task<bool> TryRejectExternalOrderAsync(int orderId, DateTime rejectedAt, CancellationToken cancellationToken = default)
    {
        var accessibleOrderIds = VisibleOrders().Select(order => order.Id);
        var affectedRows = await _dbContext.TableOrders
            .Where(order => accessibleOrderIds.Contains(order.Id)
                            && order.Id == orderId
                            && order.ClosedAt == null
                            && (order.OrderSource == "QR" || order.AssignedTo == "QR Menu")
                            && order.ExternalOrderStatus == "New")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(order => order.ExternalOrderStatus, _ => "Rejected")
                .SetProperty(order => order.RejectedAt, _ => rejectedAt)
                .SetProperty(order => order.ClosedAt, _ => rejectedAt)
                .SetProperty(order => order.UpdatedAt, _ => rejectedAt),
                cancellationToken);
        return affectedRows == 1;
    }

    /// <summary>
    /// Sets Food Ready from any open QR status except the four excluded, including New, so
    /// acceptance is not a prerequisite. A repeat call returns false because the status already is
    /// Food Ready.
    /// </summary>
    public async Task<bool> TryMarkExternalOrderFoodReadyAsync(int orderId, DateTime readyAt, CancellationToken cancellationToken = default)
    {
        var accessibleOrderIds = VisibleOrders().Select(order => order.Id);
        var affectedRows = await _dbContext.TableOrders
            .Where(order => accessibleOrderIds.Contains(order.Id)
                            && order.Id == orderId
                            && order.ClosedAt == null
                            && (order.OrderSource == "QR" || order.AssignedTo == "QR Menu")
                            && order.ExternalOrderStatus != "Food Ready"
                            && order.ExternalOrderStatus != "Served"
                            && order.ExternalOrderStatus != "Completed"
                            && order.ExternalOrderStatus != "Rejected")
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(order => order.ExternalOrderStatus, _ => "Food Ready")
                .SetProperty(order => order.UpdatedAt, _ => readyAt),
                cancellationToken);
        return affectedRows == 1;
    }

    /// <summary>
    /// Runs the stored procedure on the context's own connection, opening it when EF has not. The
    /// connection is left open afterwards.
    /// </summary>
    public async Task<string> GetNextKotNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default)
    {
        var connection = _dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = "dbo.usp_OwnerAdmin_GetNextSeriesNumber";
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@SeriesType", "KOT"));
        // A null tenant is sent as DBNull, because a parameter whose value is null is not sent to
        // SQL Server at all.
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));

        try
        {
            var kotNumber = await command.ExecuteScalarAsync(cancellationToken);
            // A NULL or absent scalar raises InvalidOperationException instead of returning an
            // empty number.
            return kotNumber?.ToString() ?? throw new InvalidOperationException("KOT token could not be generated.");
        }
        catch (SqlException exception) when (exception.Number == 51002)
        {
            // The error numbers listed in these filters become BusinessRuleException with a user
            // message and a title. Any other SqlException propagates unchanged.
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "Selected outlet was not found or is not available for your account.",
                "KOT number unavailable");
        }
        catch (SqlException exception) when (exception.Number is 51003 or 51004 or 51005)
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "KOT series is not configured for this outlet. Configure it in Finance > Invoice Series before billing.",
                "KOT series required");
        }
        catch (SqlException exception) when (exception.Number == 51007)
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "KOT number has exceeded the configured padding for this outlet. Increase KOT padding or reset the next KOT number in Finance > Invoice Series.",
                "KOT padding exceeded");
        }
        catch (SqlException exception) when (exception.Number == 51008)
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "Generated KOT number is too long. Shorten the prefix or reduce padding in Finance > Invoice Series.",
                "KOT series too long");
        }
    }

    /// <summary>
    /// Moves the outlet's NextKotNumber past a number that was issued offline, so the series will
    /// not hand that number out again.
    /// </summary>
    public async Task RegisterReplayedKotNumberAsync(
        int outletId,
        int? clientTenantId,
        string kotNumber,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty, which fails the regex. Only the trailing run of digits counts:
        // "K-0042" gives 42. The text before it is checked against the prefix in SQL.
        var normalizedKotNumber = kotNumber?.Trim() ?? string.Empty;
        var match = System.Text.RegularExpressions.Regex.Match(
            normalizedKotNumber,
            @"(?<number>\d+)$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // These cases are rejected before any database work: no trailing digits, digits too long
        // for a long, or a counter of zero.
        if (!match.Success
            || !long.TryParse(match.Groups["number"].Value, out var usedNumber)
            || usedNumber < 1)
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "The offline KOT number is not compatible with this outlet's configured series.",
                "Offline KOT number invalid");
        }

        // Opens the connection the same way GetNextKotNumberAsync does, and also leaves it open.
        var connection = _dbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        // The batch runs under SERIALIZABLE with UPDLOCK and HOLDLOCK on the active settings row,
        // so another writer to that row waits between this check and the update. XACT_ABORT rolls
        // everything back on a runtime error. The counter only moves forward: next 40 with used 42
        // becomes 43, while next 50 with used 42 stays 50. The tenant check runs only when a
        // tenant id is passed.
        command.CommandText = """
            SET XACT_ABORT ON;
            SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
            BEGIN TRANSACTION;
            DECLARE @Prefix nvarchar(24), @ConfiguredTenantId int;
            SELECT @Prefix=KotPrefix,@ConfiguredTenantId=ClientTenantId
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @Prefix IS NULL BEGIN ROLLBACK; THROW 51003, 'KOT series is not configured.', 1; END;
            IF @ClientTenantId IS NOT NULL AND @ConfiguredTenantId<>@ClientTenantId BEGIN ROLLBACK; THROW 51004, 'KOT series tenant mismatch.', 1; END;
            IF LEFT(@KotNumber,LEN(@Prefix))<>@Prefix BEGIN ROLLBACK; THROW 51009, 'Offline KOT prefix does not match.', 1; END;
            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber=CASE WHEN NextKotNumber<=@UsedNumber THEN @UsedNumber+1 ELSE NextKotNumber END,
                UpdatedAt=SYSUTCDATETIME()
            WHERE OutletId=@OutletId AND IsActive=1;
            COMMIT;
            """;
        command.Parameters.Add(new SqlParameter("@OutletId", outletId));
        command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));
        command.Parameters.Add(new SqlParameter("@KotNumber", normalizedKotNumber));
        // The parsed counter goes in separately from the full text, which is needed for the prefix
        // comparison.
        command.Parameters.Add(new SqlParameter("@UsedNumber", usedNumber));

        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqlException exception) when (exception.Number is 51003 or 51004 or 51009)
        {
            // Passes the SQL message through as the user message. Other SqlExceptions propagate
            // unchanged.
            throw new POS.Shared.Exceptions.BusinessRuleException(exception.Message, "Offline KOT series mismatch");
        }
    }

    /// <summary>
    /// Only stages the order in the change tracker. The INSERT happens when SaveChanges runs on the
    /// shared context.
    /// </summary>
    public Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default)
    {
        return _dbContext.TableOrders.AddAsync(order, cancellationToken).AsTask();
    }
}
