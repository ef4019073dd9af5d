/*
 * Describes one digital menu of an outlet, with flat lists of categories and items; items name
 * their category by text instead of nesting under it.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuDto
{
    public List<DigitalMenuCategoryDto> Categories { get; set; } = new();
    public List<DigitalMenuItemDto> Items { get; set; } = new();
    public string MenuName { get; set; } = string.Empty;
    public string OutletCode { get; set; } = string.Empty;
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a menu can be built with no table id; TableCode is a separate string.
    /// </summary>
    public int? TableId { get; set; }
}
