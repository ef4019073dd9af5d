/*
 * Input for saving one outlet's menu, with a priority, service mode text, and an active window
 * built from optional dates, a day list and time strings.
 */
namespace POS.Shared.Dtos;

public class MenuUpsertDto
{
    public int Id { get; set; }
    public string ActiveDaysCsv { get; set; } = string.Empty;
    public string ActiveEndTime { get; set; } = string.Empty;
    /// <summary>
    /// ActiveFrom and ActiveTo are nullable dates, while the daily start and end times are strings.
    /// </summary>
    public DateTime? ActiveFrom { get; set; }
    public string ActiveStartTime { get; set; } = string.Empty;
    public DateTime? ActiveTo { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public int Priority { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
}
