/*
 * Filter values for a stock ledger query. The nullable fields stay null when unset, while
 * ProductId and Take default to zero.
 */
namespace POS.Shared.Dtos;

public class StockLedgerFilterDto
{
    public DateTime? FromDate { get; set; }
    public int? OutletId { get; set; }
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int Take { get; set; }
    public DateTime? ToDate { get; set; }
}
