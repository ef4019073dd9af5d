/*
 * A table at an outlet, with a Code, a Section, a DiningTableStatus value and the TableOrder
 * records placed on it, held in a list that starts empty.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities;

public class DiningTable
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public ICollection<TableOrder> Orders { get; set; } = new List<TableOrder>();
    public int OutletId { get; set; }
    public string Section { get; set; } = string.Empty;
    public DiningTableStatus Status { get; set; }
    public Outlet? Outlet { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsActive { get; set; }
}
