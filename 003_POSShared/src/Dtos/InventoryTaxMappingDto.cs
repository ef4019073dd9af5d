/*
 * Carries the HSN code, GST type, tax rate and cess rate for one product or optional variant.
 */
namespace POS.Shared.Dtos;

public class InventoryTaxMappingDto
{
    public decimal CessRate { get; set; }
    public string GstType { get; set; } = string.Empty;
    public string HsnCode { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public decimal TaxRate { get; set; }
}
