/*
 * One trend point: a text label with a decimal revenue and an integer usage.
 */
namespace POS.Shared.Dtos;

public class OwnerDashboardTrendDto
{
    public string Label { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public int Usage { get; set; }
}
