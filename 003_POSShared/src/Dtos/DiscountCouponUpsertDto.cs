/*
 * Input for saving a discount coupon. It holds the rule fields of DiscountCouponDto. It leaves out
 * the name fields, description, redeemed count, CSV outlet text, redeemability flag and quoted
 * discount.
 */
namespace POS.Shared.Dtos;

public class DiscountCouponUpsertDto
{
    public int Id { get; set; }
    public string ActiveDaysCsv { get; set; } = string.Empty;
    public string ActiveEndTime { get; set; } = string.Empty;
    public string ActiveStartTime { get; set; } = string.Empty;
    public decimal? ApprovalThresholdAmount { get; set; }
    public decimal? ApprovalThresholdPercent { get; set; }
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// The customer can be given as text here and also as the nullable CustomerId below; both
    /// travel together.
    /// </summary>
    public string CustomerPhone { get; set; } = string.Empty;
    public string DiscountType { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public int? MaxRedemptions { get; set; }
    public int? MaxRedemptionsPerCustomer { get; set; }
    public decimal? MaximumDiscount { get; set; }
    public decimal MinimumSubtotal { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool SingleUsePerCustomer { get; set; }
    public DateTime StartsAt { get; set; }
    public decimal Value { get; set; }
    public int? CategoryId { get; set; }
    public int? CustomerId { get; set; }
    public bool FirstOrderOnly { get; set; }
    public bool IsActive { get; set; }
    public int? OutletId { get; set; }
    /// <summary>
    /// Starts empty and sits beside the single nullable OutletId.
    /// </summary>
    public List<int> OutletIds { get; set; } = new();
    public int? ProductId { get; set; }
}
