/*
 * Input listing the category and product ids to assign to one menu.
 */
namespace POS.Shared.Dtos;

public class MenuAssignmentUpsertDto
{
    public List<int> CategoryIds { get; set; } = new();
    public int MenuId { get; set; }
    public List<int> ProductIds { get; set; } = new();
}
