/*
 * Carries a shift close: the counted cash, notes and per-line reconciliation entries.
 * ReconciliationLines starts as an empty list, not null.
 */
namespace POS.Shared.Dtos;

public class CloseShiftDto
{
    public decimal CountedCash { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<ShiftReconciliationLineDto> ReconciliationLines { get; set; } = new();
    public int ShiftId { get; set; }
}
