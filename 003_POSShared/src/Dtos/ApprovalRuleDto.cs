/*
 * Describes one approval rule for an action code, with display fields such as group, description
 * and order. It also holds an optional approver role and a minimum permission code.
 */
namespace POS.Shared.Dtos;

public class ApprovalRuleDto
{
    public int Id { get; set; }
    public string ActionCode { get; set; } = string.Empty;
    public string ActionName { get; set; } = string.Empty;
    /// <summary>
    /// ApproverRoleId is nullable, so a rule can name no role. ApproverRoleName then keeps its
    /// empty default.
    /// </summary>
    public int? ApproverRoleId { get; set; }
    public string ApproverRoleName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// IsActive and RequiresApproval are separate flags, so a rule can be active without requiring
    /// approval.
    /// </summary>
    public bool IsActive { get; set; }
    public string MinimumPermissionCode { get; set; } = string.Empty;
    public bool RequiresApproval { get; set; }
}
