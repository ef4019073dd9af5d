/*
 * Describes one issued OTP approval request, including its code, its approver role, a recipient
 * summary and its creation and expiry times.
 */
namespace POS.Shared.Dtos;

public class ApprovalOtpRequestDto
{
    /// <summary>
    /// The Guid Id is the value ApprovalOtpValidateDto sends back as RequestId.
    /// </summary>
    public Guid Id { get; set; }
    public string ActionCode { get; set; } = string.Empty;
    public string ActionName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string ApproverRoleName { get; set; } = string.Empty;
    public string BillToken { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt and ExpiresAt are non-nullable DateTime, so both hold DateTime.MinValue if they
    /// are never set.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public string OtpCode { get; set; } = string.Empty;
    public string OutletName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string RecipientSummary { get; set; } = string.Empty;
}
