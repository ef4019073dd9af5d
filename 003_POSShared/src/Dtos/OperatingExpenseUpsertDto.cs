/*
 * Carries the fields for creating or editing an operating expense; every string starts as an empty
 * string, so it is non-null until set.
 */
namespace POS.Shared.Dtos;

public class OperatingExpenseUpsertDto
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime ExpenseDate { get; set; }
    public bool IsRecurring { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// A single nullable OutletId sits beside an OutletIds list. The list starts empty, and
    /// OutletId stays null when not set.
    /// </summary>
    public int? OutletId { get; set; }
    public List<int> OutletIds { get; set; } = new();
    public string PaymentMethod { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public decimal TaxAmount { get; set; }
    public string VendorName { get; set; } = string.Empty;
}
