/*
 * A discount coupon whose targeting, schedule and limits are held as separate fields. It has
 * nullable CategoryId, ProductId, CustomerId and OutletId links, plus OutletIdsCsv and
 * CustomerPhone strings. Caps such as MaxRedemptions, MaxRedemptionsPerCustomer, MaximumDiscount,
 * both approval thresholds and ExpiresAt are nullable, so null means no value was set.
 */
namespace POS.Shared.Entities;

public class DiscountCoupon
{
    public int Id { get; set; }
    /// <summary>
    /// Active days and times are stored as strings, not typed values, so their format is set by
    /// whatever code writes them.
    /// </summary>
    public string ActiveDaysCsv { get; set; } = string.Empty;
    public string ActiveEndTime { get; set; } = string.Empty;
    public string ActiveStartTime { get; set; } = string.Empty;
    public decimal? ApprovalThresholdAmount { get; set; }
    public decimal? ApprovalThresholdPercent { get; set; }
    public Category? Category { get; set; }
    public int? CategoryId { get; set; }
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public Customer? Customer { get; set; }
    public int? CustomerId { get; set; }
    public string CustomerPhone { get; set; } = string.Empty;
    public string DiscountType { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public bool FirstOrderOnly { get; set; }
    public bool IsActive { get; set; }
    public int? MaxRedemptions { get; set; }
    public int? MaxRedemptionsPerCustomer { get; set; }
    public decimal? MaximumDiscount { get; set; }
    public decimal MinimumSubtotal { get; set; }
    public string Name { get; set; } = string.Empty;
    public Outlet? Outlet { get; set; }
    public int? OutletId { get; set; }
    public string OutletIdsCsv { get; set; } = string.Empty;
    public Product? Product { get; set; }
    public int? ProductId { get; set; }
    /// <summary>
    /// RedeemedCount is a plain stored int; it is not derived from any collection here.
    /// </summary>
    public int RedeemedCount { get; set; }
    public bool SingleUsePerCustomer { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// DiscountType is a free string, so this class does not fix how Value is applied.
    /// </summary>
    public decimal Value { get; set; }
}
