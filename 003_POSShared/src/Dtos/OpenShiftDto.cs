/*
 * Input to open a shift at an outlet, with opening cash, notes and an optional staff user.
 */
namespace POS.Shared.Dtos;

public class OpenShiftDto
{
    public string Notes { get; set; } = string.Empty;
    public int? OpenForStaffUserId { get; set; }
    public decimal OpeningCash { get; set; }
    public int OutletId { get; set; }
}
