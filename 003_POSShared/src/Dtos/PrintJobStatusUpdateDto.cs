/*
 * Carries a new status string and message for a print job update; both start empty.
 */
namespace POS.Shared.Dtos;

public class PrintJobStatusUpdateDto
{
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
