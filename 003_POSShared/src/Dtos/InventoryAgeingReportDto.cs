/*
 * Result of the ageing report. It holds per-bucket totals, detail rows, counts and values for
 * dormant and slow-moving items, and the total item count.
 */
namespace POS.Shared.Dtos;

public class InventoryAgeingReportDto
{
    public List<InventoryAgeingBucketDto> Buckets { get; set; } = new();
    public int DormantItems { get; set; }
    public decimal DormantStockValue { get; set; }
    public List<InventoryAgeingRowDto> Rows { get; set; } = new();
    public int SlowMovingItems { get; set; }
    public decimal SlowMovingStockValue { get; set; }
    public int TotalItems { get; set; }
}
