namespace POS.Shared.Dtos;

public class ClientTaxProfileDto
{
    public bool IsGstRegistered { get; set; }
    public bool RequireHsnForGstBilling { get; set; }
}
