/*
 * Gathers fleet-wide counts of clients, outlets, subscriptions and hubs into one object for a
 * platform dashboard.
 */
namespace POS.Shared.Dtos;

public class PlatformFleetDashboardDto
{
    public int ActiveClientCount { get; set; }
    public int ActiveOutletCount { get; set; }
    public int AtRiskClientCount { get; set; }
    public int ClientCount { get; set; }
    public int ExpiringSoonCount { get; set; }
    /// <summary>
    /// The failed and pending hub operation counts are long, while every other count here is int,
    /// so those two can go past the int range.
    /// </summary>
    public long FailedHubOperationCount { get; set; }
    public int InactiveSubscriptionCount { get; set; }
    public int OnlineHubCount { get; set; }
    public int OperationalHubCount { get; set; }
    public int OutletCount { get; set; }
    public int PaidClientCount { get; set; }
    public long PendingHubUploadCount { get; set; }
    public int RegisteredHubCount { get; set; }
    public int TrialClientCount { get; set; }
}
