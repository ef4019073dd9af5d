/*
 * One category placed on a menu, with its display order and active flag.
 */
namespace POS.Shared.Dtos;

public class MenuCategoryAssignmentDto
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; }
}
