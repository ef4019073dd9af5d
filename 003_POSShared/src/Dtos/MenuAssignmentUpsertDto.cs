namespace POS.Shared.Dtos;

public class MenuAssignmentUpsertDto
{
    public int MenuId { get; set; }
}
