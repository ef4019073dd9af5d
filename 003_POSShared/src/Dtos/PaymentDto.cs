/*
 * Records one payment's amount, date, reference number and method.
 */
using POS.Shared.Enums;

namespace POS.Shared.Dtos;

public class PaymentDto
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The method is typed by the PaymentMethod enum here, while other types such as
    /// OperatingExpenseUpsertDto hold the payment method as a string.
    /// </summary>
    public PaymentMethod Method { get; set; }
    public DateTime PaymentDate { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
}
