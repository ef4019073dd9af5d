/*
 * Wraps a CloseShiftDto request with the local shift id and number, the outlet id and the UTC time
 * of the operation.
 */
namespace POS.Shared.Dtos;

public class OutletOfflineShiftCloseOperationDto
{
    public int LocalShiftId { get; set; }
    public string LocalShiftNumber { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public int OutletId { get; set; }
    /// <summary>
    /// Request is created by default, so it is non-null unless a caller sets it to null.
    /// </summary>
    public CloseShiftDto Request { get; set; } = new();
}
