namespace POS.Shared.Entities;

/// <summary>
/// An outlet with its name, code, location and shift settings, plus lists of Menu and DiningTable
/// records that start empty.
/// </summary>
public class Outlet
{
    public int Id { get; set; }
    /// <summary>
    /// These flags, together with DefaultCashFloat, hold the outlet's shift rules as plain values.
    /// </summary>
    public bool AllowManagerCloseOtherUsersShift { get; set; }
    public bool AllowManualShiftOpen { get; set; }
    public bool AllowOvernightShift { get; set; }
    public int? ClientTenantId { get; set; }
    public decimal DefaultCashFloat { get; set; }
    public ICollection<Menu> Menus { get; set; } = new List<Menu>();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Shift start and end times are strings, with ShiftGraceMinutes as a whole-minute count beside
    /// them.
    /// </summary>
    public string ShiftEndTime { get; set; } = string.Empty;
    public int ShiftGraceMinutes { get; set; }
    public string ShiftStartTime { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public ICollection<DiningTable> DiningTables { get; set; } = new List<DiningTable>();
    public bool IsActive { get; set; }
    public string CaptainSyncCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
