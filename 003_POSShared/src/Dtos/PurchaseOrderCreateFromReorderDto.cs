/*
 * Carries an outlet id, a supplier id, notes and a list of PurchaseOrderLineDto lines.
 */
namespace POS.Shared.Dtos;

public class PurchaseOrderCreateFromReorderDto
{
    public List<PurchaseOrderLineDto> Lines { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public int SupplierId { get; set; }
}
