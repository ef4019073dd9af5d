/*
 * Declares data access for sales invoices, their returns and outlet lookups, plus invoice
 * numbering.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IInvoiceRepository
{
    Task<List<Invoice>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<List<Invoice>> GetReturnsForOriginalInvoiceAsync(int originalInvoiceId, CancellationToken cancellationToken = default);
    Task<List<Invoice>> GetByOutletPeriodAsync(int outletId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);
    Task<Invoice?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lets a caller find an invoice already created for the same source operation before creating
    /// a second one.
    /// </summary>
    Task<Invoice?> GetBySourceOperationIdAsync(Guid operationId, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int outletId, CancellationToken cancellationToken = default);
    Task<int> GetNextSequenceAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Invoice numbers are keyed by outlet and an optional client tenant.
    /// RegisterReplayedInvoiceNumberAsync takes a number that already exists under the same key, as
    /// distinct from GetNextInvoiceNumberAsync, which hands out a new one.
    /// </summary>
    Task<string> GetNextInvoiceNumberAsync(int outletId, int? clientTenantId, CancellationToken cancellationToken = default);
    Task RegisterReplayedInvoiceNumberAsync(int outletId, int? clientTenantId, string invoiceNumber, CancellationToken cancellationToken = default);
    Task AddAsync(Invoice invoice, CancellationToken cancellationToken = default);
    void Update(Invoice invoice);
}
