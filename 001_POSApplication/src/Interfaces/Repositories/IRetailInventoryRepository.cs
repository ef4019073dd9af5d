/*
 * Declares the two retail stock operations. ReceiveAsync takes incoming quantity with unit cost,
 * batch, expiry and optional serial numbers. AllocateAsync ties quantity to an invoice item, with
 * a return flag and a warranty length in months.
 */
namespace POS.Application.Interfaces.Repositories;

public interface IRetailInventoryRepository
{
    Task ReceiveAsync(
        int? tenantId,
        int outletId,
        int productId,
        int? variantId,
        string trackingMode,
        int quantity,
        string? batchNumber,
        DateTime? expiryDate,
        decimal unitCost,
        IReadOnlyCollection<string>? serialNumbers,
        CancellationToken cancellationToken = default);

    Task AllocateAsync(
        int? tenantId,
        int outletId,
        int invoiceItemId,
        int? originalInvoiceId,
        int productId,
        int? variantId,
        string trackingMode,
        int quantity,
        bool isReturn,
        int warrantyMonths,
        IReadOnlyCollection<string>? serialNumbers,
        CancellationToken cancellationToken = default);
}
