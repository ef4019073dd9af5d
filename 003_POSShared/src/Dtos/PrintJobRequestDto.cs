/*
 * Carries a request to print: HTML and text content, reference, table and token fields, and fields
 * sharing names with PrintRouteDto's CategoryIdsCsv, CounterName, ServiceMode and PrintType.
 */
namespace POS.Shared.Dtos;

public class PrintJobRequestDto
{
    /// <summary>
    /// CategoryIds is a list of ints here, while PrintRouteDto stores its categories as one
    /// comma-separated string.
    /// </summary>
    public List<int> CategoryIds { get; set; } = new();
    public string CounterName { get; set; } = string.Empty;
    public string HtmlContent { get; set; } = string.Empty;
    public string IdempotencyKey { get; set; } = string.Empty;
    public int? OutletId { get; set; }
    public string PrintType { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
    public string TextContent { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}
