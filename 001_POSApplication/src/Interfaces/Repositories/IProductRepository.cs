/*
 * Declares the product data access contract used by the application layer. It covers queries for
 * products, categories, variant names, Uom records and inventory audit logs, plus adds and
 * changes. Update and Remove are synchronous and return nothing, unlike the asynchronous reads and
 * adds.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IProductRepository
{
    /// <summary>
    /// Each filter defaults to null, so a caller can pass only the filters it needs, for example
    /// GetAllAsync(search: term).
    /// </summary>
    Task<List<Product>> GetAllAsync(string? search = null, int? categoryId = null, int? clientTenantId = null, int? outletId = null, CancellationToken cancellationToken = default);
    Task<Product?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Product?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<List<Category>> GetCategoriesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductVariantName>> GetVariantNamesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductUom>> GetUomsAsync(CancellationToken cancellationToken = default);
    Task<ProductUom?> GetUomAsync(int id, CancellationToken cancellationToken = default);
    Task AddUomAsync(ProductUom uom, CancellationToken cancellationToken = default);
    /// <summary>
    /// clientTenantId has no default and must be passed, though it may be null. excludeProductId
    /// defaults to 0 when a caller omits it.
    /// </summary>
    Task<bool> BarcodeExistsAsync(string barcode, int? clientTenantId, int excludeProductId = 0, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns string?, so a caller must handle getting no barcode back.
    /// </summary>
    Task<string?> GetLastGeneratedBarcodeAsync(int? clientTenantId, CancellationToken cancellationToken = default);
    Task AddVariantNameIfMissingAsync(string name, CancellationToken cancellationToken = default);
    Task AddInventoryAuditAsync(InventoryAuditLog auditLog, CancellationToken cancellationToken = default);
    Task<List<InventoryAuditLog>> GetInventoryAuditAsync(int take = 100, CancellationToken cancellationToken = default);
    Task AddAsync(Product product, CancellationToken cancellationToken = default);
    void Update(Product product);
    void Remove(Product product);
}
