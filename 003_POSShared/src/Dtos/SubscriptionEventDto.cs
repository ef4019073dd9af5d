/*
 * Records one subscription event for a client tenant, with from and to status strings, a plan code
 * and an actor name. TenantSubscriptionId is nullable, so an event need not point at a
 * subscription row.
 */
namespace POS.Shared.Dtos;

public class SubscriptionEventDto
{
    public long Id { get; set; }
    public string ActorName { get; set; } = string.Empty;
    public int ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string FromStatus { get; set; } = string.Empty;
    public string PlanCode { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public int? TenantSubscriptionId { get; set; }
    public string ToStatus { get; set; } = string.Empty;
}
