/*
 * What a stock movement's ReferenceId points at; Grn is 0 and the default.
 */
namespace POS.Shared.Enums;

public enum ReferenceType
{
    Grn,
    CustomerInvoice,
    PurchaseReturn,
    SalesReturn
}
