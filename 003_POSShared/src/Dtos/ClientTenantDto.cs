/*
 * Carries a tenant's profile together with a wide summary: resource counts, owner login details,
 * subscription limits, hub status and the latest approval, goods receipt, invoice and shift.
 * Fields default to empty strings, zero or null, so a tenant with no activity yields empty names
 * and null timestamps rather than missing values.
 */
namespace POS.Shared.Dtos;

public class ClientTenantDto
{
    public int Id { get; set; }
    /// <summary>
    /// Active counts are kept apart from totals; for example, ActiveOutletCount sits alongside
    /// OutletCount, and ActiveMenuCount alongside MenuCount.
    /// </summary>
    public int ActiveBatchCount { get; set; }
    public int ActiveCategoryCount { get; set; }
    public int ActiveCustomerCount { get; set; }
    public int ActiveMenuCount { get; set; }
    public int ActiveOutletCount { get; set; }
    public int ActiveProductCount { get; set; }
    public int ActiveStaffUserCount { get; set; }
    public int ActiveSupplierCount { get; set; }
    public int AvailableSerialCount { get; set; }
    public int BatchTrackedProductCount { get; set; }
    public string BusinessProfileCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int CommissionProductCount { get; set; }
    public int CompletedGrnCount { get; set; }
    public string ContactEmail { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public int CostedProductCount { get; set; }
    public string Country { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// EnabledFeatureCodes starts as an empty list, so a tenant with no features gives an empty
    /// list rather than null.
    /// </summary>
    public List<string> EnabledFeatureCodes { get; set; } = new();
    /// <summary>
    /// FailedHubOperationCount and PendingHubUploadCount are long, while the other counts here are
    /// int.
    /// </summary>
    public long FailedHubOperationCount { get; set; }
    /// <summary>
    /// The First*CreatedAt timestamps are nullable and stay null when none exists.
    /// </summary>
    public DateTime? FirstMenuCreatedAt { get; set; }
    public DateTime? FirstOutletCreatedAt { get; set; }
    public DateTime? FirstStaffUserCreatedAt { get; set; }
    public string Gstin { get; set; } = string.Empty;
    public int HsnMappedProductCount { get; set; }
    public int HubCoveredOutletCount { get; set; }
    public string HubLastError { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsGstRegistered { get; set; }
    public DateTime? LastHubSeenAt { get; set; }
    /// <summary>
    /// Each Latest* group pairs a nullable timestamp with string fields that default to empty. A
    /// null LatestGrnAt, for example, comes with an empty LatestGrnNumber, LatestGrnOutletName and
    /// LatestGrnStatus.
    /// </summary>
    public string LatestApprovalActionName { get; set; } = string.Empty;
    public DateTime? LatestApprovalAt { get; set; }
    /// <summary>
    /// This bool? has three states: true, false, or null when there is no approval to report.
    /// </summary>
    public bool? LatestApprovalIsApproved { get; set; }
    public string LatestApprovalOutletName { get; set; } = string.Empty;
    public DateTime? LatestGrnAt { get; set; }
    public string LatestGrnNumber { get; set; } = string.Empty;
    public string LatestGrnOutletName { get; set; } = string.Empty;
    public string LatestGrnStatus { get; set; } = string.Empty;
    public DateTime? LatestInvoiceAt { get; set; }
    public string LatestInvoiceNumber { get; set; } = string.Empty;
    public string LatestInvoiceOutletName { get; set; } = string.Empty;
    /// <summary>
    /// LatestInvoiceTotal is a nullable decimal, so a missing invoice reads null, not 0.
    /// </summary>
    public decimal? LatestInvoiceTotal { get; set; }
    public DateTime? LatestShiftAt { get; set; }
    public string LatestShiftNumber { get; set; } = string.Empty;
    public string LatestShiftOutletName { get; set; } = string.Empty;
    public string LatestShiftStatus { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    public int MenuCount { get; set; }
    public string Name { get; set; } = string.Empty;
    public int OnlineHubCount { get; set; }
    public int OnlinePrintBridgeCount { get; set; }
    public int OperatingExpenseCount { get; set; }
    public int OperationalHubCount { get; set; }
    public int OutletCount { get; set; }
    /// <summary>
    /// OwnerAuthUserId is nullable, but OwnerIsActive is a plain bool, so a tenant with no owner
    /// reads OwnerIsActive as false.
    /// </summary>
    public int? OwnerAuthUserId { get; set; }
    public string OwnerDisplayName { get; set; } = string.Empty;
    public bool OwnerIsActive { get; set; }
    public DateTime? OwnerLastLoginAt { get; set; }
    public DateTime? OwnerLinkedAt { get; set; }
    public string OwnerUserName { get; set; } = string.Empty;
    public long PendingHubUploadCount { get; set; }
    public int PricedProductCount { get; set; }
    public int PrintRouteCount { get; set; }
    /// <summary>
    /// ProvisioningStatus and SubscriptionStatus are free strings rather than enums.
    /// </summary>
    public string ProvisioningStatus { get; set; } = string.Empty;
    public int RegisteredHubCount { get; set; }
    public int ReorderConfiguredProductCount { get; set; }
    public bool RequireHsnForGstBilling { get; set; }
    public int SerialTrackedProductCount { get; set; }
    public int StaffUserCount { get; set; }
    public string State { get; set; } = string.Empty;
    public int StockedProductCount { get; set; }
    /// <summary>
    /// The subscription end, grace-end and trial-end dates are nullable. The three Max limits are
    /// ints that read 0 when unset.
    /// </summary>
    public string SubscriptionBillingCycle { get; set; } = string.Empty;
    public DateTime? SubscriptionEndsAt { get; set; }
    public DateTime? SubscriptionGraceEndsAt { get; set; }
    public int SubscriptionMaxDevicesPerOutlet { get; set; }
    public int SubscriptionMaxOutlets { get; set; }
    public int SubscriptionMaxUsers { get; set; }
    public string SubscriptionPlanCode { get; set; } = string.Empty;
    public string SubscriptionPlanName { get; set; } = string.Empty;
    public string SubscriptionStatus { get; set; } = string.Empty;
    public DateTime? TrialEndsAt { get; set; }
    public int UomConfiguredProductCount { get; set; }
    public int VariantProductCount { get; set; }
}
