namespace POS.Shared.Dtos;

public class AdminMenuDto
{
    public int Priority { get; set; }
}
