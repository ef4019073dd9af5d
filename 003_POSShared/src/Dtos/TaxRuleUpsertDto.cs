namespace POS.Shared.Dtos;

/// <summary>
/// Write shape of a tax rule, with GST and cess percentages as decimals and two flags, IsActive and
/// IsDefault. Id defaults to zero.
/// </summary>
public class TaxRuleUpsertDto
{
    public int Id { get; set; }
    public decimal CessPercent { get; set; }
    public decimal GstPercent { get; set; }
    public string GstType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public string Name { get; set; } = string.Empty;
}
