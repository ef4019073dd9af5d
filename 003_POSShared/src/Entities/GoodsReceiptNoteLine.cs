/*
 * One received line on a goods receipt note, linked by GoodsReceiptNoteId. It copies the barcode,
 * product name and variant name into snapshot strings. Cost with and without tax, tax, discount,
 * MRP, selling price and line total are all stored as set values.
 */
namespace POS.Shared.Entities;

public class GoodsReceiptNoteLine
{
    public int Id { get; set; }
    public string BarcodeSnapshot { get; set; } = string.Empty;
    public string BatchNumber { get; set; } = string.Empty;
    public decimal CostPriceExcludingTax { get; set; }
    public decimal CostPriceIncludingTax { get; set; }
    public decimal DiscountAmount { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// FreeQuantity is held apart from QuantityReceived.
    /// </summary>
    public int FreeQuantity { get; set; }
    public GoodsReceiptNote? GoodsReceiptNote { get; set; }
    public string HsnCode { get; set; } = string.Empty;
    public decimal LineTotal { get; set; }
    public decimal Mrp { get; set; }
    public int ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public int? ProductVariantId { get; set; }
    public int QuantityReceived { get; set; }
    public decimal SellingPrice { get; set; }
    /// <summary>
    /// Serial numbers are kept as one JSON string, empty by default.
    /// </summary>
    public string SerialNumbersJson { get; set; } = string.Empty;
    public decimal TaxAmount { get; set; }
    public decimal TaxRate { get; set; }
    public string VariantNameSnapshot { get; set; } = string.Empty;
    public int GoodsReceiptNoteId { get; set; }
}
