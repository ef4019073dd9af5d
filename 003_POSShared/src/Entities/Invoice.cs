/*
 * A sales invoice with its items and payments in lists that start empty, its totals as stored
 * decimals, and a PaymentStatus value. A sales return is flagged by IsSalesReturn and can point at
 * another invoice through OriginalInvoiceId and OriginalInvoice, with OriginalInvoiceNumber also
 * stored as text. The customer's GSTIN and legal name are copied into non-null strings on the
 * invoice itself.
 */
using POS.Shared.Enums;

namespace POS.Shared.Entities;

public class Invoice
{
    public int Id { get; set; }
    public string AssignedRole { get; set; } = string.Empty;
    public string? AssignedStaffName { get; set; }
    public int? AssignedStaffUserId { get; set; }
    public string AssignedTo { get; set; } = string.Empty;
    public string? CouponCode { get; set; }
    public string? CouponName { get; set; }
    public Customer? Customer { get; set; }
    public string CustomerGstin { get; set; } = string.Empty;
    public string CustomerLegalName { get; set; } = string.Empty;
    /// <summary>
    /// Discount, SubTotal, Tax and GrandTotal are stored as given; no code here derives GrandTotal
    /// from the others.
    /// </summary>
    public decimal Discount { get; set; }
    public decimal GrandTotal { get; set; }
    public string GstDocumentType { get; set; } = string.Empty;
    public string GstSupplyType { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public bool IsSalesReturn { get; set; }
    public ICollection<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
    public int? OriginalInvoiceId { get; set; }
    public string? OriginalInvoiceNumber { get; set; }
    public Outlet? Outlet { get; set; }
    public int OutletId { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();
    public string PlaceOfSupply { get; set; } = string.Empty;
    public decimal RefundAmount { get; set; }
    /// <summary>
    /// RefundMethod is a nullable PaymentMethod, null when no value was set, while RefundStatus is
    /// a free string.
    /// </summary>
    public PaymentMethod? RefundMethod { get; set; }
    public string? RefundReferenceNumber { get; set; }
    public string RefundStatus { get; set; } = string.Empty;
    public string ServiceMode { get; set; } = string.Empty;
    public decimal SubTotal { get; set; }
    public decimal Tax { get; set; }
    public int? ClientTenantId { get; set; }
    public Invoice? OriginalInvoice { get; set; }
    public int? ShiftSessionId { get; set; }
    public Guid? SourceOperationId { get; set; }
    public int? CustomerId { get; set; }
}
