/*
 * One line item of a table order, used by both TableOrderDto and UpsertTableOrderDto.
 */
namespace POS.Shared.Dtos;

public class TableOrderItemDto
{
    public int AvailableStock { get; set; }
    public string Note { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// Null when no variant is set; VariantName is likewise nullable.
    /// </summary>
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// SourceOrderId and SourceToken are both nullable, so an item need not name a source order.
    /// </summary>
    public int? SourceOrderId { get; set; }
    public string? SourceToken { get; set; }
    public bool TrackStock { get; set; }
    public decimal UnitPrice { get; set; }
    public string? VariantName { get; set; }
}
