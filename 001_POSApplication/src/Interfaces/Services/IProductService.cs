/*
 * Declares product catalog operations: filtered listing, lookup by id or barcode, variant names,
 * units of measure, single save, bulk import and delete.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IProductService
{
    /// <summary>
    /// All four filters are nullable and default to null. To pass a token positionally, a caller
    /// must supply every filter first.
    /// </summary>
    Task<List<ProductDto>> GetAllAsync(
        string? search = null,
        int? categoryId = null,
        int? clientTenantId = null,
        int? outletId = null,
        CancellationToken cancellationToken = default);
    Task<ProductDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductDto?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    Task<List<ProductVariantNameDto>> GetVariantNamesAsync(CancellationToken cancellationToken = default);
    Task<List<ProductUomDto>> GetUomsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike SaveAsync, saving a unit of measure returns a nullable DTO, so callers must handle
    /// null.
    /// </summary>
    Task<ProductUomDto?> SaveUomAsync(ProductUomUpsertDto request, CancellationToken cancellationToken = default);
    Task<ProductDto> SaveAsync(ProductUpsertDto request, CancellationToken cancellationToken = default);
    Task<ProductBulkImportResultDto> BulkImportAsync(ProductBulkImportRequestDto request, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
