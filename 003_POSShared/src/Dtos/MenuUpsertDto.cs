namespace POS.Shared.Dtos;

public class MenuUpsertDto
{
    public string ActiveEndTime { get; set; } = string.Empty;
    public string ActiveStartTime { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public int Priority { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
}
