/*
 * Describes a shift for an outlet. It holds who opened and closed it and when, the opening,
 * expected and counted cash, sales by payment type, reconciliation lines, and flags and messages
 * about the shift and the current user.
 */
namespace POS.Shared.Dtos;

public class ShiftSummaryDto
{
    public int Id { get; set; }
    public bool CanCloseCurrentUser { get; set; }
    public bool CanOpenCurrentUser { get; set; }
    public decimal CardSales { get; set; }
    public decimal CashSales { get; set; }
    public decimal CashVariance { get; set; }
    /// <summary>
    /// ClosedAt may be null, while OpenedAt is a non-null DateTime.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public string ClosedByName { get; set; } = string.Empty;
    /// <summary>
    /// Opened-by and closed-by each keep a staff user id and a user id, both nullable, so either or
    /// both may be absent.
    /// </summary>
    public int? ClosedByStaffUserId { get; set; }
    public int? ClosedByUserId { get; set; }
    public decimal CountedCash { get; set; }
    public decimal CreditSales { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// The boolean status flags are separate fields, and this type does not derive them from the
    /// dates or amounts.
    /// </summary>
    public bool HasShiftOpenedToday { get; set; }
    public int InvoiceCount { get; set; }
    public bool IsCloseOverdue { get; set; }
    public bool IsOwnedByCurrentUser { get; set; }
    public bool IsStaleOpenShift { get; set; }
    public bool ManagerOverrideAllowed { get; set; }
    public string? Notes { get; set; }
    public int OpenParkedBills { get; set; }
    public DateTime OpenedAt { get; set; }
    public string OpenedByName { get; set; } = string.Empty;
    public int? OpenedByStaffUserId { get; set; }
    public int? OpenedByUserId { get; set; }
    public decimal OpeningCash { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    /// <summary>
    /// ReconciliationLines starts empty.
    /// </summary>
    public List<ShiftReconciliationLineDto> ReconciliationLines { get; set; } = new();
    public string ShiftNumber { get; set; } = string.Empty;
    public string ShiftPolicyMessage { get; set; } = string.Empty;
    public string ShiftReminderMessage { get; set; } = string.Empty;
    public string ShiftReminderTitle { get; set; } = string.Empty;
    public string ShiftWindowLabel { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal SuggestedOpeningCash { get; set; }
    public decimal TotalSales { get; set; }
    public decimal UpiSales { get; set; }
}
