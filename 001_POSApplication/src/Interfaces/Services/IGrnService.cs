/*
 * Declares supplier maintenance, plus filtered GRN and purchase return listings with single-item
 * lookups. A GRN is persisted from one GrnUpsertDto in two ways, SaveDraftAsync and CompleteAsync.
 * GetGrnAsync and GetPurchaseReturnAsync return non-nullable DTOs, unlike the nullable lookups of
 * other services here.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IGrnService
{
    Task<List<SupplierDto>> GetSuppliersAsync(CancellationToken cancellationToken = default);
    Task<SupplierDto> SaveSupplierAsync(SupplierUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteSupplierAsync(int id, CancellationToken cancellationToken = default);
    Task<List<GrnListDto>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default);
    Task<GrnDetailDto> GetGrnAsync(int id, CancellationToken cancellationToken = default);
    Task<List<PurchaseReturnDto>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default);
    Task<PurchaseReturnDto> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default);
    Task<GrnDetailDto> SaveDraftAsync(GrnUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same DTO type as SaveDraftAsync, so a draft and a completed GRN share one input
    /// shape.
    /// </summary>
    Task<GrnDetailDto> CompleteAsync(GrnUpsertDto request, CancellationToken cancellationToken = default);
    Task<PurchaseReturnDto> CreatePurchaseReturnAsync(PurchaseReturnCreateDto request, CancellationToken cancellationToken = default);
}
