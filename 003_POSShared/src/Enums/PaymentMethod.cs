/*
 * Ways a bill can be paid; Cash is 0, the default value.
 */
namespace POS.Shared.Enums;

public enum PaymentMethod
{
    Cash,
    Card,
    Upi,
    Credit
}
