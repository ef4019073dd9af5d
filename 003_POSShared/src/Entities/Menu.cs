namespace POS.Shared.Entities;

/// <summary>
/// A menu for an outlet, with a priority, a service mode and its MenuProduct entries. ActiveFrom
/// and ActiveTo are nullable dates, while active days and daily times are strings, as on
/// DiscountCoupon.
/// </summary>
public class Menu
{
    public int Id { get; set; }
    public string ActiveDaysCsv { get; set; } = string.Empty;
    public string ActiveEndTime { get; set; } = string.Empty;
    public DateTime? ActiveFrom { get; set; }
    public string ActiveStartTime { get; set; } = string.Empty;
    public DateTime? ActiveTo { get; set; }
    public string Name { get; set; } = string.Empty;
    public ICollection<MenuProduct> Products { get; set; } = new List<MenuProduct>();
    public string ServiceMode { get; set; } = string.Empty;
    public int Priority { get; set; }
    public bool IsActive { get; set; }
    public int OutletId { get; set; }
}
