/*
 * Describes one order on a dining table, with its items held as TableOrderItemDto entries in a
 * list that starts empty. Money fields are decimals. AcceptedAt, RejectedAt and ClosedAt are
 * nullable and stay null until set, while StartedAt always holds a value. The assigned staff id
 * and name are nullable, sitting beside the non-null AssignedRole and AssignedTo strings.
 */
namespace POS.Shared.Dtos;

public class TableOrderDto
{
    public int Id { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public decimal AmountPaid { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public int DiningTableId { get; set; }
    public decimal Discount { get; set; }
    public string ExternalOrderStatus { get; set; } = string.Empty;
    public bool IsSalesReturn { get; set; }
    public List<TableOrderItemDto> Items { get; set; } = new();
    public string OrderSource { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public DateTime? RejectedAt { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public string TableCode { get; set; } = string.Empty;
    public string TableSection { get; set; } = string.Empty;
    public decimal Tax { get; set; }
    public string? Token { get; set; }
    public DateTime? ClosedAt { get; set; }
}
