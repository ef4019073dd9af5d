/*
 * Holds one subscription alert for a client tenant under a long Id. ReadAt is nullable and stays
 * null until assigned, while the other strings default to empty.
 */
namespace POS.Shared.Dtos;

public class SubscriptionAlertDto
{
    public long Id { get; set; }
    public string ActionLabel { get; set; } = string.Empty;
    public string AlertType { get; set; } = string.Empty;
    public int ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? ReadAt { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
