/*
 * Wraps a batch of product import rows with an optional tenant and outlet.
 */
namespace POS.Shared.Dtos;

public class ProductBulkImportRequestDto
{
    public int? ClientTenantId { get; set; }
    public int? OutletId { get; set; }
    public List<ProductBulkImportRowDto> Rows { get; set; } = new();
}
