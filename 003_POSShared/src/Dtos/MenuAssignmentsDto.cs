/*
 * The current category and product assignments of one menu, each with a display order.
 */
namespace POS.Shared.Dtos;

public class MenuAssignmentsDto
{
    public List<MenuCategoryAssignmentDto> Categories { get; set; } = new();
    public int MenuId { get; set; }
    public List<MenuProductAssignmentDto> Products { get; set; } = new();
}
