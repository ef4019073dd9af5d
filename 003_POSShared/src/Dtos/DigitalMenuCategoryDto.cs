/*
 * One category heading on a digital menu, with its name and an item count.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuCategoryDto
{
    public int ItemCount { get; set; }
    public string Name { get; set; } = string.Empty;
}
