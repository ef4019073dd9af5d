/*
 * Declares data access for purchasing: suppliers, goods receipt notes and their lines, purchase
 * returns, and the stock movements added alongside them. It also looks up the outlets, products
 * and variants these documents refer to, and reads the last document numbers issued.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IGrnRepository
{
    Task<List<Supplier>> GetSuppliersAsync(CancellationToken cancellationToken = default);
    Task<Supplier?> GetSupplierAsync(int id, CancellationToken cancellationToken = default);
    Task AddSupplierAsync(Supplier supplier, CancellationToken cancellationToken = default);
    void UpdateSupplier(Supplier supplier);
    void RemoveSupplier(Supplier supplier);
    /// <summary>
    /// Returns a yes/no answer on whether a supplier has any receipts, which a caller can check
    /// before RemoveSupplier.
    /// </summary>
    Task<bool> SupplierHasReceiptsAsync(int supplierId, CancellationToken cancellationToken = default);
    Task<List<GoodsReceiptNote>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default);
    Task<GoodsReceiptNote?> GetGrnAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no filter and returns receipt lines rather than whole notes, for purchase planning.
    /// </summary>
    Task<List<GoodsReceiptNoteLine>> GetCompletedGrnLinesForPurchasePlanningAsync(CancellationToken cancellationToken = default);
    Task<List<PurchaseReturn>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default);
    Task<PurchaseReturn?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    Task<Product?> GetProductAsync(int id, CancellationToken cancellationToken = default);
    Task<ProductVariant?> GetVariantAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both last-number reads may return null, so a caller deriving the next number must also
    /// handle the first number of a series.
    /// </summary>
    Task<string?> GetLastGrnNumberAsync(CancellationToken cancellationToken = default);
    Task<string?> GetLastPurchaseReturnNumberAsync(CancellationToken cancellationToken = default);
    Task AddGrnAsync(GoodsReceiptNote grn, CancellationToken cancellationToken = default);
    void UpdateGrn(GoodsReceiptNote grn);
    Task AddPurchaseReturnAsync(PurchaseReturn purchaseReturn, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stock movements are added through their own call, apart from AddGrnAsync and
    /// AddPurchaseReturnAsync.
    /// </summary>
    Task AddStockMovementAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
