/*
 * Carries a coupon quote request: the code, customer phone, outlet, subtotal, and the product and
 * category ids in the basket. Both id lists start empty.
 */
namespace POS.Shared.Dtos;

public class CouponRedemptionQuoteDto
{
    public List<int> CategoryIds { get; set; } = new();
    public string Code { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public List<int> ProductIds { get; set; } = new();
    public decimal SubTotal { get; set; }
}
