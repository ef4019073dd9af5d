/*
 * Has the same shape as the offline close operation, but it wraps an OpenShiftDto and has no
 * outlet id field.
 */
namespace POS.Shared.Dtos;

public class OutletOfflineShiftOpenOperationDto
{
    public int LocalShiftId { get; set; }
    public string LocalShiftNumber { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public OpenShiftDto Request { get; set; } = new();
}
