/*
 * One shift reconciliation row for a payment mode, setting a system amount beside a manual amount
 * with a note and a display order.
 */
namespace POS.Shared.Dtos;

public class ShiftReconciliationLineDto
{
    /// <summary>
    /// Difference is stored, and this type does not compute it from the two amounts.
    /// </summary>
    public decimal Difference { get; set; }
    public int DisplayOrder { get; set; }
    public decimal ManualAmount { get; set; }
    public string Note { get; set; } = string.Empty;
    public string PaymentLabel { get; set; } = string.Empty;
    public string PaymentMode { get; set; } = string.Empty;
    public decimal SystemAmount { get; set; }
}
