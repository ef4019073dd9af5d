/*
 * Carries one approval audit entry: the action, its outcome flags, the approver, and the bill,
 * table and outlet it concerned.
 */
namespace POS.Shared.Dtos;

public class ApprovalAuditLogDto
{
    /// <summary>
    /// Id is a long here, while most other DTOs in this namespace use int ids.
    /// </summary>
    public long Id { get; set; }
    public string ActionCode { get; set; } = string.Empty;
    public string ActionName { get; set; } = string.Empty;
    public string ApprovedByName { get; set; } = string.Empty;
    /// <summary>
    /// The approver and outlet ids are nullable, but their name fields default to empty, so a
    /// missing approver or outlet shows up as a null id with an empty name.
    /// </summary>
    public int? ApprovedByStaffUserId { get; set; }
    public string BillToken { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsApproved { get; set; }
    public bool IsRequired { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
}
