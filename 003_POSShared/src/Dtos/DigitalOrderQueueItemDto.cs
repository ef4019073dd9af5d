/*
 * One entry in a queue of digital orders, with table code and section, order source, status text,
 * a token, the total and the order lines as TableOrderItemDto.
 */
namespace POS.Shared.Dtos;

public class DigitalOrderQueueItemDto
{
    public int Id { get; set; }
    /// <summary>
    /// The accepted, rejected and closed stamps are nullable, so a step with no recorded time is
    /// null; StartedAt and UpdatedAt are non-nullable and read DateTime.MinValue if never set.
    /// </summary>
    public DateTime? AcceptedAt { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public DateTime? ClosedAt { get; set; }
    public string ExternalOrderStatus { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public List<TableOrderItemDto> Items { get; set; } = new();
    public string OrderSource { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public DateTime? RejectedAt { get; set; }
    public DateTime StartedAt { get; set; }
    public string TableCode { get; set; } = string.Empty;
    public string TableSection { get; set; } = string.Empty;
    public string? Token { get; set; }
    public decimal Total { get; set; }
    public DateTime UpdatedAt { get; set; }
}
