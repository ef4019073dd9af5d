/*
 * Input for saving dining tables: an id, the outlet, a section, an active flag and a table count.
 */
namespace POS.Shared.Dtos;

public class DiningTableUpsertDto
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public int OutletId { get; set; }
    public string Section { get; set; } = string.Empty;
    public int TableCount { get; set; }
}
