/*
 * Carries one payment against an invoice. The method comes from the PaymentMethod enum and the
 * reference is optional.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class CollectInvoicePaymentDto
{
    public decimal Amount { get; set; }
    public PaymentMethod Method { get; set; }
    public string? ReferenceNumber { get; set; }
}
