namespace POS.Shared.Dtos;

/// <summary>
/// Describes one subscription plan, with its limits as plain ints and FeatureCodes as a list that
/// starts empty. Monthly and annual prices are both nullable, so a plan may have either, both or
/// neither.
/// </summary>
public class SubscriptionPlanDto
{
    public decimal? AnnualPrice { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public List<string> FeatureCodes { get; set; } = new();
    public bool IsActive { get; set; }
    public int MaxDevicesPerOutlet { get; set; }
    public int MaxOutlets { get; set; }
    public int MaxUsers { get; set; }
    public decimal? MonthlyPrice { get; set; }
    public string Name { get; set; } = string.Empty;
}
