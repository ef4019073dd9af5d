/*
 * Header of one invoice as shown in a list, and the base that InvoiceDetailDto extends with items
 * and payments. It carries totals, a payment status enum, GST fields, the coupon and staff
 * assignment. For sales returns it also holds the original invoice and refund details. Its
 * nullable fields cover data an invoice may lack, such as a coupon, assigned staff, an original
 * invoice or a refund method.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class InvoiceListDto
{
    public int Id { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public string? CouponCode { get; set; }
    public string? CouponName { get; set; }
    public string CustomerGstin { get; set; } = string.Empty;
    public string CustomerLegalName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public decimal GrandTotal { get; set; }
    public string GstDocumentType { get; set; } = string.Empty;
    public string GstSupplyType { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Sits beside the nullable OriginalInvoiceId and OriginalInvoiceNumber; this class does not
    /// tie them together.
    /// </summary>
    public bool IsSalesReturn { get; set; }
    public int ItemCount { get; set; }
    public int? OriginalInvoiceId { get; set; }
    public string? OriginalInvoiceNumber { get; set; }
    public int OutletId { get; set; }
    public string OutletName { get; set; } = string.Empty;
    public decimal PaidAmount { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public string PlaceOfSupply { get; set; } = string.Empty;
    public decimal RefundAmount { get; set; }
    /// <summary>
    /// Reuses the PaymentMethod enum but is nullable, while RefundStatus is plain text.
    /// </summary>
    public PaymentMethod? RefundMethod { get; set; }
    public string? RefundReferenceNumber { get; set; }
    public string RefundStatus { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public decimal Tax { get; set; }
}
