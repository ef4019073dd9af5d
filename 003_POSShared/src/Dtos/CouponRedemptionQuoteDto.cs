namespace POS.Shared.Dtos;

public class CouponRedemptionQuoteDto
{
    public string Code { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public decimal SubTotal { get; set; }
}
