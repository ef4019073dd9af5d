/*
 * Reads and records sales invoices through the Entity Framework context, limiting most invoice
 * queries to the current user's tenant, and obtains invoice numbers from per-outlet series kept in
 * the database. The read methods share one tenant filter and differ in which related rows they
 * load and how they pick invoices. New numbers come from a stored procedure run on the context's
 * own connection, with its numbered SQL errors turned into business-rule exceptions. A replayed
 * offline number is parsed locally, then used to move the outlet's next number forward inside a
 * serializable transaction. AddAsync and Update never call SaveChanges.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace POS.Infrastructure.Repositories
{
    public class InvoiceRepository : IInvoiceRepository
    {
        private readonly PosDbContext _db;
        private readonly ICurrentUserContext _currentUser;

        public InvoiceRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
        {
            _db = dbContext;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Filters by tenant only for a user who is not a super admin and has a ClientTenantId. A
        /// super admin, or a user without a tenant id, gets the unfiltered invoice set.
        /// </summary>
        private IQueryable<Invoice> ScopedInvoices()
        {
            return !_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue
                ? _db.Invoices.Where(x => x.ClientTenantId == _currentUser.ClientTenantId)
                : _db.Invoices;
        }

        /// <summary>
        /// Items appears twice because each ThenInclude chain follows one branch: product then
        /// category, and product variant. Newest invoices come first.
        /// </summary>
        public Task<List<Invoice>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return ScopedInvoices()
                .Include(x => x.Outlet)
                .Include(x => x.Customer)
                .Include(x => x.OriginalInvoice)
                .Include(x => x.Items)
                    .ThenInclude(x => x.Product)
                        .ThenInclude(x => x.Category)
                .Include(x => x.Items)
                    .ThenInclude(x => x.ProductVariant)
                .Include(x => x.Payments)
                .OrderByDescending(x => x.InvoiceDate)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Loads only items and payments, which is less than the other reads, and applies no
        /// ordering.
        /// </summary>
        public Task<List<Invoice>> GetReturnsForOriginalInvoiceAsync(int originalInvoiceId, CancellationToken cancellationToken = default)
        {
            return ScopedInvoices()
                .Include(x => x.Items)
                .Include(x => x.Payments)
                .Where(x => x.IsSalesReturn && x.OriginalInvoiceId == originalInvoiceId)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Both period bounds are inclusive, so an invoice stamped exactly at toUtc is returned.
        /// </summary>
        public Task<List<Invoice>> GetByOutletPeriodAsync(
            int outletId,
            DateTime fromUtc,
            DateTime toUtc,
            CancellationToken cancellationToken = default)
        {
            return ScopedInvoices()
                .Include(x => x.Outlet)
                .Include(x => x.Customer)
                .Include(x => x.Items)
                    .ThenInclude(x => x.Product)
                        .ThenInclude(x => x.Category)
                .Include(x => x.Items)
                    .ThenInclude(x => x.ProductVariant)
                .Include(x => x.Payments)
                .Where(x => x.OutletId == outletId && x.InvoiceDate >= fromUtc && x.InvoiceDate <= toUtc)
                .OrderByDescending(x => x.InvoiceDate)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Yields null when no invoice has this id or when it lies outside the caller's tenant
        /// scope.
        /// </summary>
        public Task<Invoice> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            return ScopedInvoices()
                .Include(x => x.Outlet)
                .Include(x => x.Customer)
                .Include(x => x.Items)
                    .ThenInclude(x => x.Product)
                        .ThenInclude(x => x.Category)
                .Include(x => x.Items)
                    .ThenInclude(x => x.ProductVariant)
                .Include(x => x.Payments)
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        }

        /// <summary>
        /// Matches on SourceOperationId rather than the key and also loads the original invoice;
        /// yields null when nothing in scope matches.
        /// </summary>
        public Task<Invoice> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default)
        {
            return ScopedInvoices()
                .Include(x => x.Outlet)
                .Include(x => x.Customer)
                .Include(x => x.OriginalInvoice)
                .Include(x => x.Items)
                    .ThenInclude(x => x.Product)
                        .ThenInclude(x => x.Category)
                .Include(x => x.Items)
                    .ThenInclude(x => x.ProductVariant)
                .Include(x => x.Payments)
                .FirstOrDefaultAsync(x => x.SourceOperationId == operationId, cancellationToken);
        }

        /// <summary>
        /// Looks the outlet up directly on the context, with no tenant filter.
        /// </summary>
        public Task<Outlet> GetOutletAsync(int outletId, CancellationToken cancellationToken = default)
        {
            return _db.Outlets.FirstOrDefaultAsync(x => x.Id == outletId, cancellationToken);
        }

        public async Task<int> GetNextSequenceAsync(CancellationToken cancellationToken = default)
        {
            // Takes the highest Id across every invoice, not just the scoped set. The cast to int?
            // makes an empty table give null instead of throwing, so an empty table yields 1 and a
            // highest Id of 41 yields 42.
            var last = await _db.Invoices.MaxAsync(x => (int?)x.Id, cancellationToken);
            return (last ?? 0) + 1;
        }

        public async Task<string> GetNextInvoiceNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default)
        {
            // Reuses the context's connection, opening it only when closed, so the stored
            // procedure runs on the same connection that Entity Framework uses.
            var connection = _db.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            command.CommandText = "dbo.usp_OwnerAdmin_GetNextSeriesNumber";
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("@OutletId", outletId));
            command.Parameters.Add(new SqlParameter("@SeriesType", "Invoice"));
            // A missing tenant is sent as DBNull so the procedure receives SQL NULL.
            command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));

            // Only the listed error numbers become BusinessRuleException with a user-facing
            // message and title; any other SqlException propagates unchanged.
            try
            {
                var result = await command.ExecuteScalarAsync(cancellationToken);
                // A null scalar result is reported as an InvalidOperationException rather than
                // returned.
                return result?.ToString() ?? throw new InvalidOperationException("Invoice number could not be generated.");
            }
            catch (SqlException ex) when (ex.Number == 51002)
            {
                throw new BusinessRuleException(
                    "Selected outlet was not found or is not available for your account.",
                    "Invoice number unavailable");
            }
            catch (SqlException ex) when (ex.Number is >= 51003 and <= 51005)
            {
                throw new BusinessRuleException(
                    "Invoice series is not configured for this outlet. Configure it in Finance > Invoice Series before billing.",
                    "Invoice series required");
            }
            catch (SqlException ex) when (ex.Number == 51007)
            {
                throw new BusinessRuleException(
                    "Invoice number has exceeded the configured padding for this outlet. Increase invoice padding or reset the next invoice number in Finance > Invoice Series.",
                    "Invoice padding exceeded");
            }
            catch (SqlException ex) when (ex.Number == 51008)
            {
                throw new BusinessRuleException(
                    "Generated invoice number is too long. Shorten the prefix or reduce padding in Finance > Invoice Series.",
                    "Invoice series too long");
            }
        }

        public async Task RegisterReplayedInvoiceNumberAsync(
            int outletId,
            int? clientTenantId,
            string invoiceNumber,
            CancellationToken cancellationToken = default)
        {
            // A null input becomes empty, which then fails the regex and is rejected below.
            var normalizedInvoiceNumber = invoiceNumber?.Trim() ?? string.Empty;
            // Captures the run of digits at the very end. For "INV-000123" the group is "000123",
            // which parses to 123; a number with no trailing digits fails the match.
            var match = Regex.Match(normalizedInvoiceNumber, @"(?<number>\d+)$", RegexOptions.CultureInvariant);
            // TryParse fails when the digits overflow a long, and zero is rejected, so only
            // positive numbers pass.
            if (!match.Success
                || !long.TryParse(match.Groups["number"].Value, out var usedNumber)
                || usedNumber < 1)
            {
                throw new BusinessRuleException(
                    "The offline invoice number is not compatible with this outlet's configured series.",
                    "Offline invoice number invalid");
            }

            var connection = _db.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            // Under a serializable transaction with update locks on the active series row, the
            // batch checks that a series exists, that its tenant matches a given tenant, and that
            // the number starts with the series prefix. Each failure rolls back and throws. The
            // next number only ever moves up: with NextInvoiceNumber 100 and used number 123 it
            // becomes 124, while 130 stays 130.
            command.CommandText = """
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
                BEGIN TRANSACTION;
                DECLARE @Prefix nvarchar(24), @ConfiguredTenantId int;
                SELECT @Prefix=InvoicePrefix, @ConfiguredTenantId=ClientTenantId
                FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK)
                WHERE OutletId=@OutletId AND IsActive=1;
                IF @Prefix IS NULL BEGIN ROLLBACK; THROW 51003, 'Invoice series is not configured.', 1; END;
                IF @ClientTenantId IS NOT NULL AND @ConfiguredTenantId<>@ClientTenantId BEGIN ROLLBACK; THROW 51004, 'Invoice series tenant mismatch.', 1; END;
                IF LEFT(@InvoiceNumber,LEN(@Prefix))<>@Prefix BEGIN ROLLBACK; THROW 51009, 'Offline invoice prefix does not match.', 1; END;
                UPDATE dbo.InvoiceSeriesSettings
                SET NextInvoiceNumber=CASE WHEN NextInvoiceNumber<=@UsedNumber THEN @UsedNumber+1 ELSE NextInvoiceNumber END,
                    UpdatedAt=SYSUTCDATETIME()
                WHERE OutletId=@OutletId AND IsActive=1;
                COMMIT;
                """;
            command.Parameters.Add(new SqlParameter("@OutletId", outletId));
            command.Parameters.Add(new SqlParameter("@ClientTenantId", (object?)clientTenantId ?? DBNull.Value));
            // The trimmed number is sent, so the prefix check in SQL sees the same text the regex
            // parsed.
            command.Parameters.Add(new SqlParameter("@InvoiceNumber", normalizedInvoiceNumber));
            command.Parameters.Add(new SqlParameter("@UsedNumber", usedNumber));

            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SqlException ex) when (ex.Number is 51003 or 51004 or 51009)
            {
                // Passes the SQL error message through as the exception message. Other SQL errors,
                // such as connection or lock failures, propagate unchanged.
                throw new BusinessRuleException(
                    ex.Message,
                    "Offline invoice series mismatch");
            }
        }

        public Task AddAsync(Invoice invoice, CancellationToken cancellationToken = default)
        {
            // Only starts tracking the invoice as Added; nothing is written until the context is
            // saved.
            return _db.Invoices.AddAsync(invoice, cancellationToken).AsTask();
        }

        public void Update(Invoice invoice)
        {
            // Marks the invoice and its reachable tracked graph for update in the change tracker
            // without saving.
            _db.Invoices.Update(invoice);
        }
    }
}
