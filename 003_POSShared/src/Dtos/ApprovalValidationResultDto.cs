/*
 * Returns a check outcome, where IsRequired and IsApproved are separate flags. All six fields
 * appear with the same names and types in ApprovalAuditLogDto.
 */
namespace POS.Shared.Dtos;

public class ApprovalValidationResultDto
{
    public string ActionName { get; set; } = string.Empty;
    public string ApprovedByName { get; set; } = string.Empty;
    public int? ApprovedByStaffUserId { get; set; }
    public bool IsApproved { get; set; }
    public bool IsRequired { get; set; }
    public string Message { get; set; } = string.Empty;
}
