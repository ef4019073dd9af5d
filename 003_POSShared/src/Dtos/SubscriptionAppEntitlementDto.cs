namespace POS.Shared.Dtos;

/// <summary>
/// Per-app counts for one subscription, keyed by an app code string: an allowed count next to
/// registered and online counts.
/// </summary>
public class SubscriptionAppEntitlementDto
{
    public int AllowedCount { get; set; }
    public string AppCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int OnlineCount { get; set; }
    public int RegisteredCount { get; set; }
}
