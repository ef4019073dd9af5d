/*
 * Passes stock receipts and invoice-line allocations to stored procedures. Scalar values go as
 * parameters and serial numbers go as a cleaned JSON array.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Repositories;

public sealed class RetailInventoryRepository : IRetailInventoryRepository
{
    private readonly PosDbContext _dbContext;
    public RetailInventoryRepository(PosDbContext dbContext) => _dbContext = dbContext;

    public Task ReceiveAsync(int? tenantId, int outletId, int productId, int? variantId, string? trackingMode, int quantity, string? batchNumber, DateTime? expiryDate, decimal unitCost, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default)
    {
        // Serial numbers travel as one JSON array string in @SerialJson, e.g. ["A1","B2"]; an
        // empty collection gives [].
        var json = JsonSerializer.Serialize(Normalize(serialNumbers));
        // Each interpolated value becomes a command parameter rather than SQL text. Null tenant,
        // variant, batch or expiry values go as database NULL.
        return _dbContext.Database.ExecuteSqlInterpolatedAsync($"EXEC dbo.usp_Retail_ReceiveStock @ClientTenantId={tenantId},@OutletId={outletId},@ProductId={productId},@ProductVariantId={variantId},@TrackingMode={trackingMode},@Quantity={quantity},@BatchNumber={batchNumber},@ExpiryDate={expiryDate},@UnitCost={unitCost},@SerialJson={json}", cancellationToken);
    }

    public Task AllocateAsync(int? tenantId, int outletId, int invoiceItemId, int? originalInvoiceId, int productId, int? variantId, string trackingMode, int quantity, bool isReturn, int warrantyMonths, IReadOnlyCollection<string> serialNumbers, CancellationToken cancellationToken = default)
    {
        // Uses the same serial cleaning as receipts. isReturn and warrantyMonths are handed to the
        // procedure unchanged.
        var json = JsonSerializer.Serialize(Normalize(serialNumbers));
        return _dbContext.Database.ExecuteSqlInterpolatedAsync($"EXEC dbo.usp_Retail_AllocateInvoiceLine @ClientTenantId={tenantId},@OutletId={outletId},@InvoiceItemId={invoiceItemId},@OriginalInvoiceId={originalInvoiceId},@ProductId={productId},@ProductVariantId={variantId},@TrackingMode={trackingMode},@Quantity={quantity},@IsReturn={isReturn},@WarrantyMonths={warrantyMonths},@SerialJson={json}", cancellationToken);
    }
    /// <summary>
    /// Trims each entry, drops null or blank ones, and removes case-insensitive duplicates, keeping
    /// the first spelling: [" A1 ", "a1", "", null] becomes ["A1"].
    /// </summary>
    private static string[] Normalize(IEnumerable<string> serials)
        => serials.Select(value => value?.Trim() ?? string.Empty).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
}
