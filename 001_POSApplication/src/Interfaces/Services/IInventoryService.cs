/*
 * Declares inventory reporting and changes: overview, valuation, ageing and reorder reports, a
 * filtered stock ledger and recent audit entries. Three writes handle stock adjustment, tax
 * mapping and availability, each taking its own request DTO and returning no result.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IInventoryService
{
    Task<InventoryOverviewDto> GetOverviewAsync(CancellationToken cancellationToken = default);
    Task<InventoryValuationDto> GetValuationAsync(CancellationToken cancellationToken = default);
    Task<InventoryAgeingReportDto> GetAgeingAsync(CancellationToken cancellationToken = default);
    Task<InventoryReorderReportDto> GetReorderSuggestionsAsync(CancellationToken cancellationToken = default);
    Task<List<StockLedgerLineDto>> GetLedgerAsync(StockLedgerFilterDto filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// take defaults to 100, the same default as IProductRepository.GetInventoryAuditAsync.
    /// </summary>
    Task<List<InventoryAuditLogDto>> GetAuditAsync(int take = 100, CancellationToken cancellationToken = default);
    Task AdjustStockAsync(InventoryAdjustmentDto request, CancellationToken cancellationToken = default);
    Task MapTaxAsync(InventoryTaxMappingDto request, CancellationToken cancellationToken = default);
    Task SetAvailabilityAsync(InventoryAvailabilityDto request, CancellationToken cancellationToken = default);
}
