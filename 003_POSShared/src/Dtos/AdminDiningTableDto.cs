/*
 * Carries one dining table tied to an outlet by OutletId. Its strings, including Status, default
 * to empty rather than null.
 */
namespace POS.Shared.Dtos;

public class AdminDiningTableDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int OutletId { get; set; }
    public string Section { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
