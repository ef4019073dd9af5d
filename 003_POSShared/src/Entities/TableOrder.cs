/*
 * An order on a dining table: its items, amount paid, discount and tax, assigned staff and role,
 * service mode, source and optional token, and the times it started, was accepted, rejected or
 * closed.
 */
namespace POS.Shared.Entities;

public class TableOrder
{
    public int Id { get; set; }
    /// <summary>
    /// AcceptedAt, RejectedAt and ClosedAt are nullable while StartedAt is not, so a row can have a
    /// start time and none of the others.
    /// </summary>
    public DateTime? AcceptedAt { get; set; }
    public decimal AmountPaid { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public DateTime? ClosedAt { get; set; }
    public int? CustomerId { get; set; }
    public DiningTable? DiningTable { get; set; }
    public int DiningTableId { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// ExternalOrderStatus, OrderSource and ServiceMode are free strings, not enums, so their
    /// values must match whatever text the services compare them against.
    /// </summary>
    public string ExternalOrderStatus { get; set; } = string.Empty;
    public bool IsSalesReturn { get; set; }
    public ICollection<TableOrderItem> Items { get; set; } = new List<TableOrderItem>();
    public string OrderSource { get; set; } = string.Empty;
    public DateTime? RejectedAt { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public decimal Tax { get; set; }
    public string? Token { get; set; }
    public DateTime UpdatedAt { get; set; }
}
