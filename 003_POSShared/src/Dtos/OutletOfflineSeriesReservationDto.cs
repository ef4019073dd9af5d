/*
 * Records a reserved number for a series type and when it was reserved; LocalNumber may be null.
 */
namespace POS.Shared.Dtos;

public class OutletOfflineSeriesReservationDto
{
    public string? LocalNumber { get; set; }
    public DateTime ReservedAtUtc { get; set; }
    public string SeriesType { get; set; } = string.Empty;
}
