/*
 * Shows one dining table with its status enum, section, guest count and elapsed minutes, plus the
 * running order's lines, total, token, source and timing. The order fields match those of
 * DigitalOrderQueueItemDto.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class DiningTableDto
{
    public int Id { get; set; }
    public DateTime? AcceptedAt { get; set; }
    /// <summary>
    /// Nullable, so a table with no running order can carry null here.
    /// </summary>
    public int? ActiveOrderId { get; set; }
    public string Code { get; set; } = string.Empty;
    public int ElapsedMinutes { get; set; }
    public string ExternalOrderStatus { get; set; } = string.Empty;
    public int GuestCount { get; set; }
    public bool HasQrOrder { get; set; }
    public List<TableOrderItemDto> Items { get; set; } = new();
    public string OrderSource { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public DateTime? RejectedAt { get; set; }
    public string Section { get; set; } = string.Empty;
    public DiningTableStatus Status { get; set; }
    public string? Token { get; set; }
    public decimal Total { get; set; }
}
