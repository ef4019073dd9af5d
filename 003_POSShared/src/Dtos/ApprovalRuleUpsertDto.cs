/*
 * Carries a subset of ApprovalRuleDto: the id, action code, approver role id and the two flags,
 * without the display fields.
 */
namespace POS.Shared.Dtos;

public class ApprovalRuleUpsertDto
{
    public int Id { get; set; }
    public string ActionCode { get; set; } = string.Empty;
    public int? ApproverRoleId { get; set; }
    public bool IsActive { get; set; }
    public bool RequiresApproval { get; set; }
}
