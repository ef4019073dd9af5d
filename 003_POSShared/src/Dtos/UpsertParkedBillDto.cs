namespace POS.Shared.Dtos;

/// <summary>
/// Input for a parked bill, with its items as ParkedBillItemDto entries in a list that starts
/// empty. It repeats UpsertTableOrderDto's money and assignment fields and adds outlet, customer
/// name, hold reason, payment method, table code, token and start time. Here Token defaults to
/// empty, whereas on ParkedBill it is nullable.
/// </summary>
public class UpsertParkedBillDto
{
    public decimal AmountPaid { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public string HoldReason { get; set; } = string.Empty;
    public bool IsSalesReturn { get; set; }
    public List<ParkedBillItemDto> Items { get; set; } = new();
    public int OutletId { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public string TableCode { get; set; } = string.Empty;
    public decimal Tax { get; set; }
    public string Token { get; set; } = string.Empty;
}
