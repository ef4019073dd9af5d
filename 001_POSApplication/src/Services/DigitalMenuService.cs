/*
 * Serves an outlet's dine-in digital menu and turns a table's QR submission into a saved table
 * order. GetMenuAsync loads the outlet, picks the live dine-in menu by date range, weekday and
 * time window, and checks an optional table code. It then projects active, available products into
 * item DTOs and per-category counts. SubmitOrderAsync checks the table, merges duplicate request
 * lines, checks stock and prices each line, and builds a TableOrder whose item notes carry the
 * guest details. It marks the table AwaitingConfirmation and commits everything with one
 * SaveChangesAsync call.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class DigitalMenuService : IDigitalMenuService
{
    private readonly IDigitalMenuRepository _digitalMenuRepository;
    private readonly ITableOrderRepository _tableOrderRepository;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// Used both to choose menus, compared case-insensitively, and to stamp the ServiceMode of
    /// every QR order.
    /// </summary>
    private const string ServiceMode = "Dine In";
    private const string QrNotePrefix = "QR";
    private const string QrOrderSource = "QR";
    private const string QrStatusNew = "New";

    public DigitalMenuService(
        IDigitalMenuRepository digitalMenuRepository,
        ITableOrderRepository tableOrderRepository,
        IUnitOfWork unitOfWork)
    {
        _digitalMenuRepository = digitalMenuRepository;
        _tableOrderRepository = tableOrderRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<DigitalMenuDto> GetMenuAsync(int outletId, string? tableCode, CancellationToken cancellationToken = default)
    {
        var outlet = await _digitalMenuRepository.GetOutletMenuAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("This digital menu is not available right now.", "Digital menu unavailable");

        var menu = SelectLiveMenu(outlet)
            ?? throw new BusinessRuleException("No active dine-in menu is published for this outlet.", "Menu not published");

        // A null or blank code means browsing without a table. A non-blank code that matches no
        // table of the outlet throws below instead of being ignored.
        var normalizedTableCode = Normalize(tableCode);
        var table = string.IsNullOrWhiteSpace(normalizedTableCode)
            ? null
            : outlet.DiningTables.FirstOrDefault(item => string.Equals(item.Code, normalizedTableCode, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(normalizedTableCode) && table is null)
        {
            throw new BusinessRuleException($"Table {normalizedTableCode} is not available for this outlet.", "Table unavailable");
        }

        // Inactive or missing products are dropped before projection because ToMenuItemDto
        // dereferences Product. Availability is filtered after projection because it depends on
        // the projected variants.
        var items = menu.Products
            .Where(menuProduct => menuProduct.Product is { IsActive: true })
            .OrderBy(menuProduct => menuProduct.DisplayOrder)
            .ThenBy(menuProduct => menuProduct.Product.Name)
            .Select(ToMenuItemDto)
            .Where(item => item.IsAvailable)
            .ToList();

        // TableCode falls back to the normalized code only when no table matched, which after the
        // check above means it is empty. Categories are built from available items only, with
        // blank names grouped as "Chef Special", in alphabetical order.
        return new DigitalMenuDto
        {
            OutletId = outlet.Id,
            OutletName = outlet.Name,
            OutletCode = outlet.Code,
            TableCode = table?.Code ?? normalizedTableCode,
            TableId = table?.Id,
            MenuName = menu.Name,
            ServiceMode = menu.ServiceMode,
            Categories = items
                .GroupBy(item => string.IsNullOrWhiteSpace(item.CategoryName) ? "Chef Special" : item.CategoryName)
                .OrderBy(group => group.Key)
                .Select(group => new DigitalMenuCategoryDto
                {
                    Name = group.Key,
                    ItemCount = group.Count()
                })
                .ToList(),
            Items = items
        };
    }

    public async Task<DigitalMenuOrderResultDto> SubmitOrderAsync(
        int outletId,
        DigitalMenuOrderRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var tableCode = Normalize(request.TableCode);
        if (string.IsNullOrWhiteSpace(tableCode))
        {
            throw new BusinessRuleException("Table is required for QR ordering.", "Table required");
        }

        var table = await _digitalMenuRepository.GetTableAsync(outletId, tableCode, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} is not available for this outlet.", "Table unavailable");

        // Lines with zero or negative quantity are dropped, and lines with the same product,
        // variant and trimmed note are merged. Example: product 5 with notes " spicy" (qty 1) and
        // "spicy" (qty 2) becomes one line of qty 3.
        var lines = request.Items
            .Where(item => item.Quantity > 0)
            .GroupBy(item => new
            {
                item.ProductId,
                item.ProductVariantId,
                Note = Normalize(item.Note)
            })
            .Select(group => new DigitalMenuOrderLineDto
            {
                ProductId = group.Key.ProductId,
                ProductVariantId = group.Key.ProductVariantId,
                Note = group.Key.Note,
                Quantity = group.Sum(item => item.Quantity)
            })
            .ToList();

        // This also throws when every submitted quantity was zero or negative.
        if (lines.Count == 0)
        {
            throw new BusinessRuleException("Add at least one item before placing the order.", "Empty order");
        }

        var now = DateTime.UtcNow;
        // The token comes from the repository's KOT counter for the outlet. The tenant id is
        // passed as null when the table has no loaded Outlet.
        var order = new TableOrder
        {
            DiningTableId = table.Id,
            DiningTable = table,
            Token = await _tableOrderRepository.GetNextKotNumberAsync(outletId, table.Outlet?.ClientTenantId, cancellationToken),
            ServiceMode = ServiceMode,
            AssignedTo = "QR Menu",
            AssignedRole = "Customer",
            OrderSource = QrOrderSource,
            ExternalOrderStatus = QrStatusNew,
            StartedAt = now,
            UpdatedAt = now
        };

        // order.DiningTable is this same table, so its status is set again to AwaitingConfirmation
        // before saving.
        table.Status = DiningTableStatus.Occupied;
        table.UpdatedAt = now;

        await _digitalMenuRepository.AddOrderAsync(order, cancellationToken);

        foreach (var line in lines)
        {
            // A missing menu product, product or variant on any line throws and aborts the whole
            // order before SaveChangesAsync runs.
            var product = await _digitalMenuRepository.GetMenuProductAsync(outletId, line.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Selected item {line.ProductId} is no longer available.", "Item unavailable");

            var productEntity = product.Product
                ?? throw new BusinessRuleException($"Selected item {line.ProductId} is no longer available.", "Item unavailable");

            ProductVariant? variant = null;
            if (line.ProductVariantId.HasValue)
            {
                variant = await _digitalMenuRepository.GetVariantAsync(productEntity.Id, line.ProductVariantId.Value, cancellationToken)
                    ?? throw new BusinessRuleException("Selected item variant is no longer available.", "Variant unavailable");
            }

            // Stock is checked against the variant when one is chosen, otherwise against the
            // product, using only this merged line's quantity.
            if (!HasStock(productEntity, variant, line.Quantity))
            {
                throw new BusinessRuleException($"{DisplayName(productEntity, variant)} does not have enough stock.", "Out of stock");
            }

            // Variant price wins when positive, then the menu override, then the product price.
            // Example: variant 0, override 120, product 100 gives 120.
            var unitPrice = variant?.SellingPrice > 0
                ? variant.SellingPrice
                : product.PriceOverride ?? productEntity.SellingPrice;

            // The note combines request-level guest fields with the line note. Lines that differ
            // only by note therefore stay separate order items.
            var qrLine = BuildQrNote(request, line);
            // This match ignores case, while the grouping above does not. Lines noted "Spicy" and
            // "spicy" reach here separately and are merged into one item.
            var existingLine = order.Items.FirstOrDefault(item =>
                item.ProductId == productEntity.Id
                && item.ProductVariantId == variant?.Id
                && string.Equals(item.Note, qrLine, StringComparison.OrdinalIgnoreCase));

            if (existingLine is null)
            {
                order.Items.Add(new TableOrderItem
                {
                    ProductId = productEntity.Id,
                    ProductVariantId = variant?.Id,
                    Quantity = line.Quantity,
                    UnitPrice = unitPrice,
                    Note = qrLine
                });
            }
            else
            {
                // Quantities add up, and the unit price is replaced by the latest line's price.
                existingLine.Quantity += line.Quantity;
                existingLine.UnitPrice = unitPrice;
            }
        }

        var placedAt = DateTime.UtcNow;
        // Reasserts the QR values and clears any acceptance or rejection timestamps just before
        // the save.
        order.AssignedTo = "QR Menu";
        order.AssignedRole = "Customer";
        order.OrderSource = QrOrderSource;
        order.ExternalOrderStatus = QrStatusNew;
        order.AcceptedAt = null;
        order.RejectedAt = null;
        order.ServiceMode = ServiceMode;
        order.UpdatedAt = placedAt;

        if (order.DiningTable is not null)
        {
            order.DiningTable.Status = DiningTableStatus.AwaitingConfirmation;
            order.DiningTable.UpdatedAt = placedAt;
        }

        // The order, its items and the table status change are all committed by this single call.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // ItemCount is the total quantity, not the number of distinct lines. Total is the sum of
        // quantity times unit price.
        return new DigitalMenuOrderResultDto
        {
            TableOrderId = order.Id,
            TableCode = table.Code,
            Token = order.Token,
            ItemCount = order.Items.Sum(item => item.Quantity),
            Total = order.Items.Sum(item => item.Quantity * item.UnitPrice),
            PlacedAt = placedAt
        };
    }

    /// <summary>
    /// Uses local time, unlike the UTC timestamps on orders. The lowest Priority wins, ties go to
    /// the name, and null is returned when no dine-in menu is live.
    /// </summary>
    private static Menu? SelectLiveMenu(Outlet outlet)
    {
        var now = DateTime.Now;

        return outlet.Menus
            .Where(menu => string.Equals(menu.ServiceMode, ServiceMode, StringComparison.OrdinalIgnoreCase))
            .Where(menu => IsMenuLive(menu, now))
            .OrderBy(menu => menu.Priority)
            .ThenBy(menu => menu.Name)
            .FirstOrDefault();
    }

    /// <summary>
    /// ActiveFrom and ActiveTo are compared by calendar date only, so both bound days count as
    /// live.
    /// </summary>
    private static bool IsMenuLive(Menu menu, DateTime now)
    {
        if (menu.ActiveFrom.HasValue && now.Date < menu.ActiveFrom.Value.Date)
        {
            return false;
        }

        if (menu.ActiveTo.HasValue && now.Date > menu.ActiveTo.Value.Date)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(menu.ActiveDaysCsv))
        {
            // Example: on Monday, day is "Monday" and shortDay is "Mon". A CSV of "mon, Tue"
            // allows it because entries are trimmed and compared case-insensitively.
            var day = now.DayOfWeek.ToString();
            var shortDay = day[..3];
            var allowedDays = menu.ActiveDaysCsv
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!allowedDays.Any(value => string.Equals(value, day, StringComparison.OrdinalIgnoreCase) || string.Equals(value, shortDay, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        return IsTimeAllowed(menu.ActiveStartTime, menu.ActiveEndTime, now.TimeOfDay);
    }

    /// <summary>
    /// If either bound fails to parse, the menu counts as always open. When start is later than
    /// end, the window wraps past midnight: 22:00 to 02:00 allows 23:30 and 01:00 but not 12:00.
    /// Both ends are inclusive.
    /// </summary>
    private static bool IsTimeAllowed(string startValue, string endValue, TimeSpan now)
    {
        if (!TimeSpan.TryParse(startValue, out var start) || !TimeSpan.TryParse(endValue, out var end))
        {
            return true;
        }

        if (start <= end)
        {
            return now >= start && now <= end;
        }

        return now >= start || now <= end;
    }

    /// <summary>
    /// Only active variants are listed, default first and then by name. A variant with a
    /// non-positive price shows the product price, and it counts as available when untracked or its
    /// stock is above zero.
    /// </summary>
    private static DigitalMenuItemDto ToMenuItemDto(MenuProduct menuProduct)
    {
        var product = menuProduct.Product;
        var variants = product.Variants
            .Where(variant => variant.IsActive)
            .OrderByDescending(variant => variant.IsDefault)
            .ThenBy(variant => variant.Name)
            .Select(variant => new DigitalMenuVariantDto
            {
                ProductVariantId = variant.Id,
                Name = variant.Name,
                Price = variant.SellingPrice > 0 ? variant.SellingPrice : product.SellingPrice,
                TrackStock = variant.TrackStock,
                AvailableStock = variant.StockQuantity,
                IsAvailable = !variant.TrackStock || variant.StockQuantity > 0
            })
            .ToList();

        // The menu override comes first, then the first available variant's price (the default
        // variant when it is available), then the product price.
        var unitPrice = menuProduct.PriceOverride
                        ?? variants.FirstOrDefault(variant => variant.IsAvailable)?.Price
                        ?? product.SellingPrice;

        // With variants, the item is available if any variant is; without them, product stock
        // decides.
        return new DigitalMenuItemDto
        {
            ProductId = product.Id,
            ProductName = product.Name,
            CategoryName = product.Category?.Name ?? "Chef Special",
            Description = string.IsNullOrWhiteSpace(product.BrandName) ? product.KitchenDepartment : product.BrandName,
            FoodType = product.FoodType,
            Price = unitPrice,
            TrackStock = product.TrackStock,
            AvailableStock = product.StockQuantity,
            IsAvailable = variants.Count > 0 ? variants.Any(variant => variant.IsAvailable) : !product.TrackStock || product.StockQuantity > 0,
            Variants = variants
        };
    }

    /// <summary>
    /// Untracked stock always passes; tracked stock must cover the full quantity, so stock 3 allows
    /// quantity 3 but not 4.
    /// </summary>
    private static bool HasStock(Product product, ProductVariant? variant, int quantity)
    {
        if (variant is not null)
        {
            return !variant.TrackStock || variant.StockQuantity >= quantity;
        }

        return !product.TrackStock || product.StockQuantity >= quantity;
    }

    /// <summary>
    /// Empty parts are skipped. Example: request note "birthday" and line note "no onion" give "QR
    /// | Order: birthday | Item: no onion".
    /// </summary>
    private static string BuildQrNote(DigitalMenuOrderRequestDto request, DigitalMenuOrderLineDto line)
    {
        var parts = new List<string> { QrNotePrefix };

        if (!string.IsNullOrWhiteSpace(request.CustomerName))
        {
            parts.Add($"Guest: {request.CustomerName.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.CustomerPhone))
        {
            parts.Add($"Phone: {request.CustomerPhone.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.Note))
        {
            parts.Add($"Order: {request.Note.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            parts.Add($"Item: {line.Note.Trim()}");
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Used in out-of-stock messages, e.g. "Coffee - Large" when a variant is chosen.
    /// </summary>
    private static string DisplayName(Product product, ProductVariant? variant)
    {
        return variant is null ? product.Name : $"{product.Name} - {variant.Name}";
    }

    /// <summary>
    /// Null becomes an empty string, so callers only need blank checks.
    /// </summary>
    private static string Normalize(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
