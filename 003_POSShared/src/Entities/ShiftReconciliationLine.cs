/*
 * One payment mode's row when a shift is counted. It holds the system amount, the manually entered
 * amount, their stored difference, a label, a note and a display order.
 */
namespace POS.Shared.Entities;

public class ShiftReconciliationLine
{
    public int Id { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Difference { get; set; }
    public int DisplayOrder { get; set; }
    public decimal ManualAmount { get; set; }
    public string Note { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public string PaymentLabel { get; set; } = string.Empty;
    public string PaymentMode { get; set; } = string.Empty;
    public decimal SystemAmount { get; set; }
}
