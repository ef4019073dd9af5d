namespace POS.Shared.Dtos;

/// <summary>
/// Input for an order on a table: money values, staff assignment and a list of TableOrderItemDto
/// that starts empty. It holds no table or outlet id of its own.
/// </summary>
public class UpsertTableOrderDto
{
    public decimal AmountPaid { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public decimal Discount { get; set; }
    public bool IsSalesReturn { get; set; }
    public List<TableOrderItemDto> Items { get; set; } = new();
    public string ServiceMode { get; set; } = string.Empty;
    public decimal Tax { get; set; }
}
