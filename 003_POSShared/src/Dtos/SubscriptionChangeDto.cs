/*
 * Carries a requested change to a tenant subscription. Its limits, dates, amount and status are
 * nullable, so a caller can leave any of them out, while the other strings default to empty and
 * AppEntitlements starts as an empty list.
 */
namespace POS.Shared.Dtos;

public class SubscriptionChangeDto
{
    public string BillingCycle { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so the change can be built without a tenant id.
    /// </summary>
    public int? ClientTenantId { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DateTime? EndsAt { get; set; }
    public DateTime? GraceEndsAt { get; set; }
    public string PlanCode { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime? StartsAt { get; set; }
    /// <summary>
    /// Unlike the other strings here, Status is nullable and has no default.
    /// </summary>
    public string? Status { get; set; }
    public decimal? Amount { get; set; }
    public List<SubscriptionAppEntitlementDto> AppEntitlements { get; set; } = new();
    public bool AutoRenew { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public string ExternalReference { get; set; } = string.Empty;
    public int? MaxDevicesPerOutlet { get; set; }
    public int? MaxOutlets { get; set; }
    public int? MaxUsers { get; set; }
    public string Notes { get; set; } = string.Empty;
}
