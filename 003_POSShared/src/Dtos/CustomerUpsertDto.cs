/*
 * Carries CustomerDto's fields except ClientTenantId, InvoiceCount, LastPurchaseAt, LoyaltyPoints
 * and TotalSpend.
 */
namespace POS.Shared.Dtos;

public class CustomerUpsertDto
{
    public int Id { get; set; }
    public string? Address { get; set; }
    public DateTime? AnniversaryDate { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Email { get; set; }
    public string? Gstin { get; set; }
    public bool IsActive { get; set; }
    public string? LegalName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? PlaceOfSupply { get; set; }
}
