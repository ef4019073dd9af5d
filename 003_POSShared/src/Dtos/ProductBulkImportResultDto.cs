/*
 * Totals a bulk import: total, created and failed counts, plus a list of per-row results.
 */
namespace POS.Shared.Dtos;

public class ProductBulkImportResultDto
{
    public int CreatedCount { get; set; }
    public int FailedCount { get; set; }
    public List<ProductBulkImportRowResultDto> Rows { get; set; } = new();
    public int TotalRows { get; set; }
}
