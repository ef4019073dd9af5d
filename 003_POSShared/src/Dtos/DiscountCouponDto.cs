/*
 * Presents one discount coupon with its rules and the display names of what it is tied to.
 * Product, category, customer and outlet appear as nullable ids beside their names. Usage limits,
 * the maximum discount and approval thresholds are nullable, so a limit with no value is null. The
 * object also holds the redeemed count, a redeemability flag and a quoted discount amount.
 */
namespace POS.Shared.Dtos;

public class DiscountCouponDto
{
    public int Id { get; set; }
    /// <summary>
    /// Active days are kept as one comma-separated string; this class does not fix the format of
    /// the day values.
    /// </summary>
    public string ActiveDaysCsv { get; set; } = string.Empty;
    /// <summary>
    /// Start and end times are strings, not TimeSpan, so parsing them falls to the code that reads
    /// them.
    /// </summary>
    public string ActiveEndTime { get; set; } = string.Empty;
    public string ActiveStartTime { get; set; } = string.Empty;
    public decimal? ApprovalThresholdAmount { get; set; }
    public decimal? ApprovalThresholdPercent { get; set; }
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DiscountType { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public bool FirstOrderOnly { get; set; }
    public bool IsActive { get; set; }
    public bool IsCurrentlyRedeemable { get; set; }
    public int? MaxRedemptions { get; set; }
    public int? MaxRedemptionsPerCustomer { get; set; }
    public decimal? MaximumDiscount { get; set; }
    public decimal MinimumSubtotal { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The outlet appears three ways: a nullable OutletId, the OutletIds list and the OutletIdsCsv
    /// text. This class does not keep them in step.
    /// </summary>
    public int? OutletId { get; set; }
    public List<int> OutletIds { get; set; } = new();
    public string OutletIdsCsv { get; set; } = string.Empty;
    public string OutletName { get; set; } = string.Empty;
    public int? ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal QuotedDiscount { get; set; }
    public int RedeemedCount { get; set; }
    public bool SingleUsePerCustomer { get; set; }
    /// <summary>
    /// StartsAt is non-nullable while ExpiresAt is nullable, so a coupon always carries a start
    /// value but its end can be null.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public decimal Value { get; set; }
}
