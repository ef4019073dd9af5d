namespace POS.Shared.Dtos;

public class TaxRuleUpsertDto
{
    public decimal CessPercent { get; set; }
    public decimal GstPercent { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
