/*
 * Carries a tenant create-or-update request. Every field also exists in ClientTenantDto except
 * OwnerPassword, which appears only here.
 */
namespace POS.Shared.Dtos;

public class ClientTenantUpsertDto
{
    public int Id { get; set; }
    public string BusinessProfileCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string ContactEmail { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsGstRegistered { get; set; }
    public string LegalName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string OwnerDisplayName { get; set; } = string.Empty;
    /// <summary>
    /// OwnerPassword has no counterpart in ClientTenantDto, so it is sent in but not returned in
    /// the summary.
    /// </summary>
    public string OwnerPassword { get; set; } = string.Empty;
    public string OwnerUserName { get; set; } = string.Empty;
    public bool RequireHsnForGstBilling { get; set; }
    public string State { get; set; } = string.Empty;
}
