/*
 * Reports one import row's outcome: row number, name, success flag, message and an optional
 * ProductDto.
 */
namespace POS.Shared.Dtos;

public class ProductBulkImportRowResultDto
{
    public string Message { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ProductDto? Product { get; set; }
    public int RowNumber { get; set; }
    public bool Success { get; set; }
}
