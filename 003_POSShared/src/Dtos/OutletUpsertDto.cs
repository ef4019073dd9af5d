/*
 * Carries the editable outlet settings for create or update. It has the settings fields of
 * OutletDto, but not the counts, the comma-separated summaries or CaptainSyncCode.
 */
namespace POS.Shared.Dtos;

public class OutletUpsertDto
{
    public int Id { get; set; }
    public bool AllowManagerCloseOtherUsersShift { get; set; }
    public bool AllowManualShiftOpen { get; set; }
    public bool AllowOvernightShift { get; set; }
    public string City { get; set; } = string.Empty;
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public decimal DefaultCashFloat { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The shift times are strings here, as in OutletDto, and this type sets no range on
    /// ShiftGraceMinutes.
    /// </summary>
    public string ShiftEndTime { get; set; } = string.Empty;
    public int ShiftGraceMinutes { get; set; }
    public string ShiftStartTime { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
