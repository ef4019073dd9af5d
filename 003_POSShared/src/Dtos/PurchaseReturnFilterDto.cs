/*
 * A filter for listing purchase returns; each criterion is nullable, so it can be left unset.
 */
namespace POS.Shared.Dtos;

public class PurchaseReturnFilterDto
{
    public DateTime? FromDate { get; set; }
    public int? OutletId { get; set; }
    public int? SupplierId { get; set; }
    public DateTime? ToDate { get; set; }
}
