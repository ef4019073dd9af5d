/*
 * Carries a PIN-based approval check. It has the same ActionCode, BillToken, OutletId, Reason and
 * TableCode as ApprovalOtpCreateDto, with Pin in place of Amount and CustomerName.
 */
namespace POS.Shared.Dtos;

public class ApprovalValidationRequestDto
{
    public string ActionCode { get; set; } = string.Empty;
    public string BillToken { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public string Pin { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
}
