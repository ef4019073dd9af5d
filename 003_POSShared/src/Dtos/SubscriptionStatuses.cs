namespace POS.Shared.Dtos;

/// <summary>
/// The subscription statuses the TenantSubscriptions table stores.
/// </summary>
public static class SubscriptionStatuses
{
    public static readonly IReadOnlyList<string> All = ["Trial", "Active", "PastDue", "GracePeriod", "Suspended", "Cancelled", "Expired"];
}
