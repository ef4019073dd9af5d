namespace POS.Shared.Entities;

/// <summary>
/// A bill put on hold, keyed by a Guid rather than an int. It records who parked, recalled and
/// removed it: HeldByName is non-null, while the recalled and removed names are nullable, and each
/// name has nullable staff user and user ids. ParkedAt, ExpiresAt, StartedAt and UpdatedAt always
/// hold values, while RecalledAt and RemovedAt are nullable. Items sit in a list of ParkedBillItem
/// that starts empty.
/// </summary>
public class ParkedBill
{
    public Guid Id { get; set; }
    public decimal AmountPaid { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public int? ClientTenantId { get; set; }
    public Customer? Customer { get; set; }
    public int? CustomerId { get; set; }
    /// <summary>
    /// A copied name kept beside the nullable Customer link.
    /// </summary>
    public string CustomerNameSnapshot { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string HeldByName { get; set; } = string.Empty;
    public int? HeldByStaffUserId { get; set; }
    public int? HeldByUserId { get; set; }
    public string HoldReason { get; set; } = string.Empty;
    public bool IsSalesReturn { get; set; }
    public ICollection<ParkedBillItem> Items { get; set; } = new List<ParkedBillItem>();
    public int OutletId { get; set; }
    public DateTime ParkedAt { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public DateTime? RecalledAt { get; set; }
    public string? RecalledByName { get; set; }
    public int? RecalledByStaffUserId { get; set; }
    public int? RecalledByUserId { get; set; }
    public DateTime? RemovedAt { get; set; }
    public string? RemovedByName { get; set; }
    public int? RemovedByStaffUserId { get; set; }
    public int? RemovedByUserId { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
    public decimal Tax { get; set; }
    /// <summary>
    /// Nullable here, though UpsertParkedBillDto carries Token as a non-null string.
    /// </summary>
    public string? Token { get; set; }
    public DateTime UpdatedAt { get; set; }
}
