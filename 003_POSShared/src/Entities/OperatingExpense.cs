namespace POS.Shared.Entities;

/// <summary>
/// An operating expense with amount, tax amount, date, vendor and payment details. It has both a
/// nullable OutletId link and an OutletIdsCsv string, and it carries an IsDeleted flag on the row.
/// </summary>
public class OperatingExpense
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Category here is a plain string, not a link to the Category entity.
    /// </summary>
    public string Category { get; set; } = string.Empty;
    public int? ClientTenantId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime ExpenseDate { get; set; }
    public bool IsRecurring { get; set; }
    public string Notes { get; set; } = string.Empty;
    public Outlet? Outlet { get; set; }
    public int? OutletId { get; set; }
    public string OutletIdsCsv { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public decimal TaxAmount { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string VendorName { get; set; } = string.Empty;
    public bool IsDeleted { get; set; }
}
