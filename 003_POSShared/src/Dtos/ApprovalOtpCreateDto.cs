namespace POS.Shared.Dtos;

public class ApprovalOtpCreateDto
{
    public string ActionCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int OutletId { get; set; }
}
