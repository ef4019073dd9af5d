/*
 * Holds a tenant's tax fields. Apart from ClientTenantId, every property has the same name and
 * type as one in ClientTenantDto.
 */
namespace POS.Shared.Dtos;

public class ClientTaxProfileDto
{
    public int ClientTenantId { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public bool IsGstRegistered { get; set; }
    public string LegalName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool RequireHsnForGstBilling { get; set; }
    public string State { get; set; } = string.Empty;
}
