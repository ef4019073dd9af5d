namespace POS.Shared.Dtos;

/// <summary>
/// One feature entry with two flags kept apart: whether the plan includes it and whether it is
/// selected for the business.
/// </summary>
public class SubscriptionFeatureDto
{
    public string Code { get; set; } = string.Empty;
    public bool IncludedInPlan { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool SelectedForBusiness { get; set; }
}
