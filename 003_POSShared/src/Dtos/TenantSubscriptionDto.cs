/*
 * Full view of one tenant's subscription, with plan, status, billing dates, limits and current
 * usage counts side by side: MaxOutlets beside OutletCount, MaxUsers beside UserCount, and
 * MaxDevicesPerOutlet beside RegisteredDeviceCount. Per-app entitlements and feature flags come as
 * lists of SubscriptionAppEntitlementDto and SubscriptionFeatureDto that start empty.
 */
namespace POS.Shared.Dtos;

public class TenantSubscriptionDto
{
    public int Id { get; set; }
    public decimal? Amount { get; set; }
    public List<SubscriptionAppEntitlementDto> AppEntitlements { get; set; } = new();
    public bool AutoRenew { get; set; }
    public string BillingCycle { get; set; } = string.Empty;
    public bool CancelAtPeriodEnd { get; set; }
    public string CancellationReason { get; set; } = string.Empty;
    public DateTime? CancelledAt { get; set; }
    public string ClientCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public int ClientTenantId { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DateTime? EndsAt { get; set; }
    public string ExternalReference { get; set; } = string.Empty;
    public List<SubscriptionFeatureDto> Features { get; set; } = new();
    public DateTime? GraceEndsAt { get; set; }
    public int MaxDevicesPerOutlet { get; set; }
    public int MaxOutlets { get; set; }
    public int MaxUsers { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int OutletCount { get; set; }
    public string PlanCode { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public int RegisteredDeviceCount { get; set; }
    /// <summary>
    /// StartsAt always holds a value, while EndsAt, GraceEndsAt and CancelledAt are nullable.
    /// </summary>
    public DateTime StartsAt { get; set; }
    /// <summary>
    /// Status is a plain string. SubscriptionStatuses.All holds a fixed list of status names, but
    /// nothing in this class restricts this value to them.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
    public int UserCount { get; set; }
}
