/*
 * Describes one queued print job. It carries content as both HTML and plain text, layout values
 * such as width, font scale and density, and tracking fields such as status, message and
 * idempotency key.
 */
namespace POS.Shared.Dtos;

public class PrintJobDto
{
    public int Id { get; set; }
    public int Copies { get; set; }
    public string DispatchTarget { get; set; } = string.Empty;
    public int FontScale { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    /// <summary>
    /// IdempotencyKey is a plain string, and this type does not check it for uniqueness.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public int LineWidthChars { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// OutletId and PrintRouteId are nullable, so a job can exist with no outlet or route set.
    /// </summary>
    public int? OutletId { get; set; }
    public string PaperProfile { get; set; } = string.Empty;
    public int PrintDensity { get; set; }
    public int? PrintRouteId { get; set; }
    public string PrintTemplate { get; set; } = string.Empty;
    public string PrintType { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public int SafeWidthMm { get; set; }
    public string Status { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
    public string TextContent { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
