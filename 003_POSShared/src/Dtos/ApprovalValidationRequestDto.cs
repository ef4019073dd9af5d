namespace POS.Shared.Dtos;

public class ApprovalValidationRequestDto
{
    public string ActionCode { get; set; } = string.Empty;
    public int OutletId { get; set; }
}
