/*
 * Declares the reads and the one write used when ordering from a table's digital menu: an outlet's
 * menu, a table by code, that table's active order, a product, a variant, and adding a new order.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

/// <summary>
/// Positional record holding a staff member's id, full name, role code, role name and active flag;
/// being a record, two instances with equal values compare equal.
/// </summary>
public sealed record ShiftStaffOpenTarget(int Id, string FullName, string RoleCode, string RoleName, bool IsActive);

public interface IDigitalMenuRepository
{
    Task<Outlet?> GetOutletMenuAsync(int outletId, CancellationToken cancellationToken = default);
    Task<DiningTable?> GetTableAsync(int outletId, string tableCode, CancellationToken cancellationToken = default);
    Task<TableOrder?> GetActiveOrderAsync(int diningTableId, CancellationToken cancellationToken = default);
    Task<MenuProduct?> GetMenuProductAsync(int outletId, int productId, CancellationToken cancellationToken = default);
    Task<ProductVariant?> GetVariantAsync(int productId, int productVariantId, CancellationToken cancellationToken = default);
    Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default);
}
