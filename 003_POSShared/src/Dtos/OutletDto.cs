namespace POS.Shared.Dtos;

public class OutletDto
{
    public int Id { get; set; }
    public int ActiveMenuCount { get; set; }
    public bool AllowManagerCloseOtherUsersShift { get; set; }
    public bool AllowManualShiftOpen { get; set; }
    public bool AllowOvernightShift { get; set; }
    public string CaptainSyncCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    /// <summary>
    /// ClientTenantId is nullable, so a missing tenant reads as null rather than zero.
    /// </summary>
    public int? ClientTenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public decimal DefaultCashFloat { get; set; }
    public bool IsActive { get; set; }
    public int LiveConflictCount { get; set; }
    /// <summary>
    /// Each Csv-suffixed string packs several values into one text field and starts as an empty
    /// string.
    /// </summary>
    public string LiveConflictModesCsv { get; set; } = string.Empty;
    public int LiveMenuCount { get; set; }
    public string LiveMenuPreviewCsv { get; set; } = string.Empty;
    public string LiveServiceModesCsv { get; set; } = string.Empty;
    public int MenuCount { get; set; }
    public string MenuPreviewCsv { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ServiceModesCsv { get; set; } = string.Empty;
    /// <summary>
    /// Shift start and end times are held as text, not as a time type, so any parsing falls to the
    /// code that reads them.
    /// </summary>
    public string ShiftEndTime { get; set; } = string.Empty;
    public int ShiftGraceMinutes { get; set; }
    public string ShiftStartTime { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public int TableCount { get; set; }
}
