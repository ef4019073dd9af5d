/*
 * Describes a customer with contact, GST and date fields plus purchase totals.
 */
namespace POS.Shared.Dtos;

public class CustomerDto
{
    public int Id { get; set; }
    public string? Address { get; set; }
    public DateTime? AnniversaryDate { get; set; }
    public int? ClientTenantId { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Email { get; set; }
    public string? Gstin { get; set; }
    /// <summary>
    /// InvoiceCount, LoyaltyPoints and TotalSpend are non-nullable, so a customer with no purchases
    /// reads 0. LastPurchaseAt is nullable and stays null in that case.
    /// </summary>
    public int InvoiceCount { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastPurchaseAt { get; set; }
    public string? LegalName { get; set; }
    public int LoyaltyPoints { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? PlaceOfSupply { get; set; }
    public decimal TotalSpend { get; set; }
}
