/*
 * Kinds of stock change; StockIn is 0, so an unset value reads as StockIn.
 */
namespace POS.Shared.Enums;

public enum StockMovementType
{
    StockIn,
    SaleOut,
    Adjustment,
    PurchaseReturn
}
