/*
 * One till shift at an outlet, from opening to closing. It records who opened and closed it,
 * opening, expected and counted cash, sales split by payment kind, invoice and parked-bill counts,
 * and its reconciliation lines.
 */
namespace POS.Shared.Entities;

public class ShiftSession
{
    public int Id { get; set; }
    public decimal CardSales { get; set; }
    public decimal CashSales { get; set; }
    /// <summary>
    /// CashVariance, ExpectedCash and the sales totals are stored fields; nothing in the class
    /// derives them from each other.
    /// </summary>
    public decimal CashVariance { get; set; }
    public int? ClientTenantId { get; set; }
    /// <summary>
    /// Nullable, unlike OpenedAt, so a shift row can exist with no close time.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public string ClosedByName { get; set; } = string.Empty;
    /// <summary>
    /// Opener and closer each carry two nullable ids and a name, and nothing here requires exactly
    /// one of the ids to be set.
    /// </summary>
    public int? ClosedByStaffUserId { get; set; }
    public int? ClosedByUserId { get; set; }
    public decimal CountedCash { get; set; }
    public decimal CreditSales { get; set; }
    public decimal ExpectedCash { get; set; }
    public int InvoiceCount { get; set; }
    public string? Notes { get; set; }
    public int OpenParkedBills { get; set; }
    public DateTime OpenedAt { get; set; }
    public string OpenedByName { get; set; } = string.Empty;
    public int? OpenedByStaffUserId { get; set; }
    public int? OpenedByUserId { get; set; }
    public decimal OpeningCash { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public ICollection<ShiftReconciliationLine> ReconciliationLines { get; set; } = new List<ShiftReconciliationLine>();
    public string ShiftNumber { get; set; } = string.Empty;
    public Guid? SourceOperationId { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal TotalSales { get; set; }
    public DateTime UpdatedAt { get; set; }
    public decimal UpiSales { get; set; }
}
