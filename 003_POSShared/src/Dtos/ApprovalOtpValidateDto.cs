/*
 * Pairs an entered OTP code with the Guid of the request it answers.
 */
namespace POS.Shared.Dtos;

public class ApprovalOtpValidateDto
{
    public string OtpCode { get; set; } = string.Empty;
    public Guid RequestId { get; set; }
}
