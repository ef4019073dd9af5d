/*
 * One row of a stock ledger. It carries the same movement fields as StockMovementDto, plus
 * separate InQuantity and OutQuantity figures and a BalanceAfter value, all as plain settable
 * values with strings defaulting to empty.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class StockLedgerLineDto
{
    public int Id { get; set; }
    public int BalanceAfter { get; set; }
    public DateTime CreatedAt { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int InQuantity { get; set; }
    public StockMovementType MovementType { get; set; }
    public int OutQuantity { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a line can exist without any referenced record id.
    /// </summary>
    public int? ReferenceId { get; set; }
    public ReferenceType ReferenceType { get; set; }
    public string VariantName { get; set; } = string.Empty;
}
