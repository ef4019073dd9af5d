/*
 * How much of a bill is paid; Paid is 0, so an unset value reads as Paid.
 */
namespace POS.Shared.Enums;

public enum PaymentStatus
{
    Paid,
    PartiallyPaid,
    Unpaid
}
