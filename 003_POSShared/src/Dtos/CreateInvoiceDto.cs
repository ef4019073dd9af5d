/*
 * Carries a new invoice or sales return with its items, payments, customer and GST details, coupon
 * and bill assignment.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class CreateInvoiceDto
{
    /// <summary>
    /// The four assignment fields match the parameters of BillAssignmentDto.From, which turns blank
    /// AssignedTo or AssignedRole into "Counter Desk".
    /// </summary>
    public string? AssignedRole { get; set; }
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string? AssignedTo { get; set; }
    public string? CouponCode { get; set; }
    public string? CustomerGstin { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerLegalName { get; set; }
    public string? CustomerPhone { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// For a return, IsSalesReturn is paired with the nullable OriginalInvoiceId, RefundMethod and
    /// RefundReferenceNumber. All three can stay null on ordinary sales.
    /// </summary>
    public bool IsSalesReturn { get; set; }
    public List<InvoiceItemDto> Items { get; set; } = new();
    public int? OriginalInvoiceId { get; set; }
    public int OutletId { get; set; }
    public List<PaymentDto> Payments { get; set; } = new();
    public string? PlaceOfSupply { get; set; }
    public PaymentMethod? RefundMethod { get; set; }
    public string? RefundReferenceNumber { get; set; }
    public string ServiceMode { get; set; } = string.Empty;
}
