/*
 * Loads the data behind a digital menu and table ordering. It can fetch an active outlet with its
 * active tables and available menu items, a table by outlet and code, the open order at a table, a
 * single orderable menu product, and a product's variant. It can also stage new table orders. No
 * query here applies a tenant filter; each one narrows by outlet, table or product ids and by
 * active or available flags.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories
{
    public class DigitalMenuRepository : IDigitalMenuRepository
    {
        private readonly PosDbContext _dbContext;

        public DigitalMenuRepository(PosDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public Task<Outlet?> GetOutletMenuAsync(int outletId, CancellationToken cancellationToken = default)
        {
            // Filtered includes keep only active tables, active menus, available menu products and
            // active variants. The menu path is written twice because one Include chain can follow
            // only one branch below Product. EF Core merges the two chains only when their filters
            // on the same navigation are identical, so changing one copy's filter without the
            // other makes the query fail. The result is null if the outlet is missing or inactive.
            return _dbContext.Outlets
                .Include(outlet => outlet.DiningTables.Where(table => table.IsActive))
                .Include(outlet => outlet.Menus.Where(menu => menu.IsActive))
                    .ThenInclude(menu => menu.Products.Where(product => product.IsAvailable))
                        .ThenInclude(menuProduct => menuProduct.Product)
                            .ThenInclude(product => product.Category)
                .Include(outlet => outlet.Menus.Where(menu => menu.IsActive))
                    .ThenInclude(menu => menu.Products.Where(product => product.IsAvailable))
                        .ThenInclude(menuProduct => menuProduct.Product)
                            .ThenInclude(product => product.Variants.Where(variant => variant.IsActive))
                .FirstOrDefaultAsync(outlet => outlet.Id == outletId && outlet.IsActive, cancellationToken);
        }

        public Task<DiningTable?> GetTableAsync(int outletId, string tableCode, CancellationToken cancellationToken = default)
        {
            // The code is matched only within the given outlet, so the same code at another outlet
            // is not found. An inactive table yields null, and the table's outlet is loaded with
            // it.
            return _dbContext.DiningTables
                .Include(table => table.Outlet)
                .FirstOrDefaultAsync(
                    table => table.OutletId == outletId &&
                             table.Code == tableCode &&
                             table.IsActive,
                    cancellationToken);
        }

        public Task<TableOrder?> GetActiveOrderAsync(int diningTableId, CancellationToken cancellationToken = default)
        {
            // An order counts as open while ClosedAt is null. Items load with both their product
            // and their variant, which is why Items is included twice.
            return _dbContext.TableOrders
                .Include(order => order.DiningTable)
                .Include(order => order.Items)
                    .ThenInclude(item => item.Product)
                .Include(order => order.Items)
                    .ThenInclude(item => item.ProductVariant)
                .FirstOrDefaultAsync(
                    order => order.DiningTableId == diningTableId && order.ClosedAt == null,
                    cancellationToken);
        }

        public Task<MenuProduct?> GetMenuProductAsync(int outletId, int productId, CancellationToken cancellationToken = default)
        {
            // A product can sit in several active menus of one outlet. The entry from the menu
            // with the lowest Priority wins, then the lowest DisplayOrder. For example, if menus
            // with priority 1 and 2 both list product 5, the priority-1 entry is returned. The
            // menu product must be available, its menu active and in this outlet, and the product
            // active.
            return _dbContext.MenuProducts
                .Include(menuProduct => menuProduct.Menu)
                .Include(menuProduct => menuProduct.Product)
                    .ThenInclude(product => product!.Variants.Where(variant => variant.IsActive))
                .Where(menuProduct =>
                    menuProduct.ProductId == productId &&
                    menuProduct.IsAvailable &&
                    menuProduct.Menu != null &&
                    menuProduct.Menu.OutletId == outletId &&
                    menuProduct.Menu.IsActive &&
                    menuProduct.Product != null &&
                    menuProduct.Product.IsActive)
                .OrderBy(menuProduct => menuProduct.Menu!.Priority)
                .ThenBy(menuProduct => menuProduct.DisplayOrder)
                .FirstOrDefaultAsync(cancellationToken);
        }

        public Task<ProductVariant?> GetVariantAsync(int productId, int productVariantId, CancellationToken cancellationToken = default)
        {
            // Requiring ProductId as well as Id means a variant id belonging to a different
            // product yields null.
            return _dbContext.ProductVariants
                .FirstOrDefaultAsync(
                    variant => variant.ProductId == productId && variant.Id == productVariantId && variant.IsActive,
                    cancellationToken);
        }

        public Task AddOrderAsync(TableOrder order, CancellationToken cancellationToken = default)
        {
            // Only starts tracking the order in the context; nothing here saves it.
            return _dbContext.TableOrders.AddAsync(order, cancellationToken).AsTask();
        }
    }
}
