namespace POS.Shared.Dtos;

public class PrintJobStatusUpdateDto
{
    public string Status { get; set; } = string.Empty;
}
