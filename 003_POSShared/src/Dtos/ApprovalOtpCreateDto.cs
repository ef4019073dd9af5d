/*
 * Carries the input for an OTP approval request. ActionCode, Amount, BillToken, CustomerName and
 * Reason reappear in ApprovalOtpRequestDto, which shows OutletName instead of OutletId and has no
 * TableCode.
 */
namespace POS.Shared.Dtos;

public class ApprovalOtpCreateDto
{
    public string ActionCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string BillToken { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
}
