/*
 * One inventory audit entry: an action text, before and after values as strings, a creation time
 * and the product or variant it concerns.
 */
namespace POS.Shared.Dtos;

public class InventoryAuditLogDto
{
    public int Id { get; set; }
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Can be null, while the other text fields default to empty strings.
    /// </summary>
    public string? ActorName { get; set; }
    public string AfterValue { get; set; } = string.Empty;
    public string BeforeValue { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
}
