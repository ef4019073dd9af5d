namespace POS.Shared.Dtos;

public class ApprovalRuleUpsertDto
{
    public string ActionCode { get; set; } = string.Empty;
    public int? ApproverRoleId { get; set; }
    public bool RequiresApproval { get; set; }
}
