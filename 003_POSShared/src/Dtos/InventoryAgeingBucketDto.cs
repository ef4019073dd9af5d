/*
 * One ageing bucket total: its label, item count, quantity and stock value.
 */
namespace POS.Shared.Dtos;

public class InventoryAgeingBucketDto
{
    public string Bucket { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public int Quantity { get; set; }
    public decimal StockValue { get; set; }
}
