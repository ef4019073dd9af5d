/*
 * Holds print job retention limits: failed jobs in days, printed jobs in hours, a maximum row
 * count and an optional outlet.
 */
namespace POS.Shared.Dtos;

public class PrintJobRetentionSettingsDto
{
    public int FailedRetentionDays { get; set; }
    public int MaxRows { get; set; }
    public int? OutletId { get; set; }
    public int PrintedRetentionHours { get; set; }
}
