/*
 * Manages dine-in table bills and digital-menu (QR) orders: it lists tables and the external order
 * queue, opens, saves and closes the active bill for a table code, and moves QR orders through
 * accept, reject and food-ready states. Each write path loads tracked entities through the
 * repositories, changes them, commits with the unit of work's SaveChangesAsync and then maps the
 * result to a DTO. External status changes start with a repository Try* call, and a false result
 * is reported as the order having been handled elsewhere. Item notes carry source metadata as " |
 * "-separated segments prefixed SrcId:, KOT: and Src:, which the note helpers write, strip and
 * read back. New KOT tokens come from ReserveKotNumberAsync, which also records each reservation
 * as an offline series operation.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class TableOrderService(
    ITableOrderRepository tableOrderRepository,
    IProductRepository productRepository,
    IShiftService shiftService,
    ICurrentUserContext currentUser,
    IOfflineOperationRecorder offlineOperationRecorder,
    IUnitOfWork unitOfWork) : ITableOrderService
{
    private readonly ITableOrderRepository _tableOrders = tableOrderRepository;
    private readonly IProductRepository _products = productRepository;
    private readonly IShiftService _shifts = shiftService;
    private readonly ICurrentUserContext _currentUser = currentUser;
    private readonly IOfflineOperationRecorder _offlineOperations = offlineOperationRecorder;
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    /// <summary>
    /// Order source value that marks a digital-menu order. It is also written as the Src: value on
    /// merged lines and compared case-insensitively by IsQrOrder.
    /// </summary>
    private const string QrOrderSource = "QR";
    private const string QrStatusNew = "New";
    private const string QrStatusAccepted = "Accepted";
    private const string QrStatusRejected = "Rejected";
    private const string QrStatusFoodReady = "Food Ready";
    /// <summary>
    /// Upper bound on an encoded item note. AddSourceMetadata cuts anything longer, so with a long
    /// note the trailing segments (Src:, then KOT:) can be partly or wholly lost.
    /// </summary>
    private const int TableOrderItemNoteMaxLength = 80;

    /// <summary>
    /// Each table is mapped by ToTableDto, which chooses at most one open order per table to
    /// report.
    /// </summary>
    public async Task<List<DiningTableDto>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        var tables = await _tableOrders.GetTablesAsync(cancellationToken);
        return tables.Select(ToTableDto).ToList();
    }

    public async Task<List<DigitalOrderQueueItemDto>> GetExternalOrdersAsync(
        string status = "",
        int take = 200,
        CancellationToken cancellationToken = default)
    {
        // The status filter is trimmed and take is clamped to 1..500. For example, take 0 becomes
        // 1 and take 1000 becomes 500.
        var orders = await _tableOrders.GetExternalOrdersAsync(status.Trim(), Math.Clamp(take, 1, 500), cancellationToken);
        return orders.Select(ToDigitalOrderQueueItemDto).ToList();
    }

    /// <summary>
    /// A token is reserved only after both the outlet id and the open-shift checks pass. Each
    /// successful call consumes a new number and records it as an offline operation.
    /// </summary>
    public async Task<string> GetNextKotTokenAsync(int outletId, CancellationToken cancellationToken = default)
    {
        if (outletId <= 0)
        {
            throw new BusinessRuleException("Outlet is required to generate a KOT token.");
        }

        await _shifts.RequireUsableOpenShiftAsync(outletId, cancellationToken);

        return await ReserveKotNumberAsync(outletId, cancellationToken);
    }

    /// <summary>
    /// Returns the table's existing active bill if there is one. Otherwise it creates, commits and
    /// returns a new empty bill with a fresh KOT token.
    /// </summary>
    public async Task<TableOrderDto> OpenAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var existing = await _tableOrders.GetActiveOrderAsync(tableCode, outletId, cancellationToken);
        if (existing is not null)
        {
            // The shift check for an existing order runs only when its DiningTable is loaded.
            // Without it the order is returned unchecked.
            if (existing.DiningTable is not null)
            {
                await _shifts.RequireUsableOpenShiftAsync(existing.DiningTable.OutletId, cancellationToken);
            }

            return ToOrderDto(existing);
        }

        // The new-order path checks the shift for the outlet the table actually belongs to. This
        // matters when outletId was null.
        var table = await _tableOrders.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shifts.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);

        var now = DateTime.UtcNow;
        var kotToken = await ReserveKotNumberAsync(table.OutletId, cancellationToken);
        // New bills opened here get fixed dine-in defaults. SaveAsync later overwrites these from
        // the request.
        var order = new TableOrder
        {
            DiningTableId = table.Id,
            Token = kotToken,
            ServiceMode = "Dine In",
            AssignedTo = "Counter Desk",
            AssignedRole = "Counter Desk",
            StartedAt = now,
            UpdatedAt = now
        };

        // A table with an open but still empty bill is marked Reserved. SaveAsync switches it to
        // Occupied or Free once lines are saved.
        table.Status = DiningTableStatus.Reserved;
        table.UpdatedAt = now;
        await _tableOrders.AddOrderAsync(order, cancellationToken);
        // Changes must be committed before the re-query, or the lookup below would not find the
        // new order.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The order is read back so the returned DTO reflects stored state, such as the generated
        // Id.
        var saved = await _tableOrders.GetActiveOrderAsync(tableCode, table.OutletId, cancellationToken)
            ?? throw new BusinessRuleException("Table order was not saved correctly.");
        return ToOrderDto(saved);
    }

    /// <summary>
    /// Replace-style save: the header fields come from the request, and the line list is cleared
    /// and rebuilt from the request. Only request lines with a positive quantity are kept, so a
    /// line sent with quantity 0 is removed from the bill.
    /// </summary>
    public async Task<TableOrderDto> SaveAsync(string tableCode, UpsertTableOrderDto request, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var table = await _tableOrders.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shifts.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);

        // When no bill is active, CreateOrderAsync makes one and commits it right away. That new
        // order stays stored even if a product lookup below throws.
        var order = await _tableOrders.GetActiveOrderAsync(tableCode, table.OutletId, cancellationToken) ?? await CreateOrderAsync(tableCode, table.OutletId, cancellationToken);
        order.CustomerId = request.CustomerId;
        order.ServiceMode = request.ServiceMode;
        // The assignment fields are copied from the object built by BillAssignmentDto.From, not
        // straight from the request.
        var assignment = BillAssignmentDto.From(
            request.AssignedTo,
            request.AssignedRole,
            request.AssignedStaffUserId,
            request.AssignedStaffName);
        order.AssignedTo = assignment.AssignedTo;
        order.AssignedRole = assignment.AssignedRole;
        order.AssignedStaffUserId = assignment.AssignedStaffUserId;
        order.AssignedStaffName = assignment.AssignedStaffName;
        order.Discount = request.Discount;
        order.Tax = request.Tax;
        order.AmountPaid = request.AmountPaid;
        order.IsSalesReturn = request.IsSalesReturn;
        // An existing source such as QR is kept. Only a blank source defaults to POS.
        order.OrderSource = string.IsNullOrWhiteSpace(order.OrderSource) ? "POS" : order.OrderSource;
        order.UpdatedAt = DateTime.UtcNow;
        order.Items.Clear();

        foreach (var item in request.Items.Where(item => item.Quantity > 0))
        {
            // An unknown product id throws before the final save, so none of this call's line
            // edits are committed.
            var product = await _products.GetByIdAsync(item.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");

            // The unit price comes from the request, not from the product record. The note is
            // normalised by BuildLineNote.
            order.Items.Add(new TableOrderItem
            {
                ProductId = product.Id,
                ProductVariantId = item.ProductVariantId,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Note = BuildLineNote(item.Note, item.SourceOrderId, item.SourceToken, item.Source)
            });
        }

        if (order.DiningTable is not null)
        {
            // A table whose bill now has no lines is freed, and any other table is Occupied. For
            // example, saving two lines of quantity 1 sets Occupied, and saving only zero-quantity
            // lines sets Free.
            order.DiningTable.Status = order.Items.Count == 0 ? DiningTableStatus.Free : DiningTableStatus.Occupied;
            order.DiningTable.UpdatedAt = DateTime.UtcNow;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var saved = await _tableOrders.GetActiveOrderAsync(tableCode, table.OutletId, cancellationToken)
            ?? throw new BusinessRuleException("Table order was not saved correctly.");
        return ToOrderDto(saved);
    }

    /// <summary>
    /// Resolves the table's pending external order, then defers to the id overload, so both entry
    /// points share the same state checks.
    /// </summary>
    public async Task<TableOrderDto> AcceptExternalAsync(string tableCode, CancellationToken cancellationToken = default)
    {
        var order = await _tableOrders.GetPendingExternalOrderByTableCodeAsync(tableCode, cancellationToken)
            ?? throw new BusinessRuleException($"No active order found for table {tableCode}.");
        return await AcceptExternalAsync(order.Id, cancellationToken);
    }

    /// <summary>
    /// The status change is claimed first through TryAcceptExternalOrderAsync, and a false result
    /// means another user already accepted or rejected the order. After that the order is reloaded,
    /// checked to be a QR order, the shift is checked, and its lines are merged into the table's
    /// bill before one commit.
    /// </summary>
    public async Task<TableOrderDto> AcceptExternalAsync(int orderId, CancellationToken cancellationToken = default)
    {
        var acceptedAt = DateTime.UtcNow;
        var acceptedRows = await _tableOrders.TryAcceptExternalOrderAsync(orderId, acceptedAt, cancellationToken);
        if (!acceptedRows)
        {
            throw new BusinessRuleException("This order was already accepted or rejected by another counter.", "Order already handled");
        }

        var order = await _tableOrders.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");
        if (!IsQrOrder(order))
        {
            throw new BusinessRuleException("This order is not a digital menu order.", "No QR order");
        }
        // An order with no table passes 0 as the outlet to the shift check.
        await _shifts.RequireUsableOpenShiftAsync(order.DiningTable?.OutletId ?? 0, cancellationToken);

        await MergeAcceptedExternalOrderIntoTableBillAsync(order, acceptedAt, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return ToOrderDto(order);
    }

    public async Task<TableOrderDto> RejectExternalAsync(string tableCode, CancellationToken cancellationToken = default)
    {
        var order = await _tableOrders.GetPendingExternalOrderByTableCodeAsync(tableCode, cancellationToken)
            ?? throw new BusinessRuleException($"No active order found for table {tableCode}.");
        return await RejectExternalAsync(order.Id, cancellationToken);
    }

    /// <summary>
    /// As with accepting, the rejection is claimed first. The reloaded order's table status is then
    /// recomputed, and its lines are not merged anywhere.
    /// </summary>
    public async Task<TableOrderDto> RejectExternalAsync(int orderId, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var rejectedRows = await _tableOrders.TryRejectExternalOrderAsync(orderId, now, cancellationToken);
        if (!rejectedRows)
        {
            throw new BusinessRuleException("This order was already accepted or rejected by another counter.", "Order already handled");
        }

        var order = await _tableOrders.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");

        if (order.DiningTable is not null)
        {
            // The table stays Occupied if the repository still reports an active order for it, and
            // is freed otherwise.
            if (await _tableOrders.HasActiveOrderForTableAsync(order.DiningTableId, cancellationToken))
            {
                order.DiningTable.Status = DiningTableStatus.Occupied;
            }
            else
            {
                order.DiningTable.Status = DiningTableStatus.Free;
            }

            order.DiningTable.UpdatedAt = now;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return ToOrderDto(order);
    }

    /// <summary>
    /// Claims the ready transition through the repository, and a false result covers orders that
    /// are not accepted, are already ready, or were changed by someone else. No shift check is made
    /// here. The table is kept Occupied.
    /// </summary>
    public async Task<TableOrderDto> MarkExternalFoodReadyAsync(int orderId, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var readyRows = await _tableOrders.TryMarkExternalOrderFoodReadyAsync(orderId, now, cancellationToken);
        if (!readyRows)
        {
            throw new BusinessRuleException("This order is not accepted, is already ready, or was handled by another user.", "Order already updated");
        }

        var order = await _tableOrders.GetOrderByIdAsync(orderId, cancellationToken)
            ?? throw new BusinessRuleException("Digital order was not found.", "Order unavailable");
        if (!IsQrOrder(order))
        {
            throw new BusinessRuleException("This order is not a digital menu order.", "No QR order");
        }
        if (order.DiningTable is not null)
        {
            order.DiningTable.Status = DiningTableStatus.Occupied;
            order.DiningTable.UpdatedAt = now;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return ToOrderDto(order);
    }

    /// <summary>
    /// Folds an accepted QR order into another open order on the same table when one exists. An
    /// order without a table is left untouched.
    /// </summary>
    private async Task MergeAcceptedExternalOrderIntoTableBillAsync(TableOrder order, DateTime acceptedAt, CancellationToken cancellationToken)
    {
        if (order.DiningTable is null)
        {
            return;
        }

        // The merge target excludes this order's own id, so an order never merges into itself.
        var mergeTarget = await _tableOrders.GetMergeTargetOrderAsync(order.DiningTableId, order.Id, cancellationToken);

        if (mergeTarget is not null)
        {
            foreach (var sourceItem in order.Items)
            {
                // A target line matches only when product, variant, source key and cleaned note
                // all agree, ignoring case. QR lines usually carry no metadata, so they give the
                // key "::" and match only target lines that also lack metadata. For example,
                // target "Regular" ×2 plus source "Regular" ×1 gives one line with quantity 3.
                var existingItem = mergeTarget.Items.FirstOrDefault(item =>
                    item.ProductId == sourceItem.ProductId &&
                    item.ProductVariantId == sourceItem.ProductVariantId &&
                    string.Equals(SourceKey(item.Note), SourceKey(sourceItem.Note), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(CleanNote(item.Note), CleanNote(sourceItem.Note), StringComparison.OrdinalIgnoreCase));

                if (existingItem is null)
                {
                    // Lines added to the target are tagged with this order's id, token and the QR
                    // source, so the bill can show where each line came from.
                    mergeTarget.Items.Add(new TableOrderItem
                    {
                        ProductId = sourceItem.ProductId,
                        ProductVariantId = sourceItem.ProductVariantId,
                        Quantity = sourceItem.Quantity,
                        UnitPrice = sourceItem.UnitPrice,
                        Note = AddSourceMetadata(sourceItem.Note, order.Id, order.Token, QrOrderSource)
                    });
                }
                else
                {
                    existingItem.Quantity += sourceItem.Quantity;
                    // On a match, the quantities are added and the target line takes the incoming
                    // unit price.
                    existingItem.UnitPrice = sourceItem.UnitPrice;
                }
            }

            mergeTarget.UpdatedAt = acceptedAt;
            mergeTarget.OrderSource = string.IsNullOrWhiteSpace(mergeTarget.OrderSource) ? "POS" : mergeTarget.OrderSource;
            // The merged source order is closed so only the target remains as the table's active
            // bill. Without a target, the accepted QR order itself stays open as the bill.
            order.ClosedAt = acceptedAt;
        }

        order.DiningTable.Status = DiningTableStatus.Occupied;
        order.DiningTable.UpdatedAt = acceptedAt;
    }

    /// <summary>
    /// Does nothing when the table has no active bill. Otherwise it stamps ClosedAt, removes all
    /// lines and frees the table, with no shift check.
    /// </summary>
    public async Task CloseAsync(string tableCode, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var order = await _tableOrders.GetActiveOrderAsync(tableCode, outletId, cancellationToken);

        if (order is null)
        {
            return;
        }

        order.ClosedAt = DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        order.Items.Clear();

        if (order.DiningTable is not null)
        {
            order.DiningTable.Status = DiningTableStatus.Free;
            order.DiningTable.UpdatedAt = DateTime.UtcNow;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Creates and commits an empty bill for SaveAsync. Unlike OpenAsync, it links the DiningTable
    /// navigation so the caller can update table status on the returned object. The service mode
    /// and assignment are left for the caller to fill in.
    /// </summary>
    private async Task<TableOrder> CreateOrderAsync(string tableCode, int? outletId, CancellationToken cancellationToken)
    {
        var table = await _tableOrders.GetTableByCodeAsync(tableCode, outletId, cancellationToken)
            ?? throw new BusinessRuleException($"Table {tableCode} not found.");
        await _shifts.RequireUsableOpenShiftAsync(table.OutletId, cancellationToken);

        var now = DateTime.UtcNow;
        var kotToken = await ReserveKotNumberAsync(table.OutletId, cancellationToken);
        var order = new TableOrder
        {
            DiningTableId = table.Id,
            DiningTable = table,
            Token = kotToken,
            StartedAt = now,
            UpdatedAt = now
        };

        table.Status = DiningTableStatus.Reserved;
        table.UpdatedAt = now;
        await _tableOrders.AddOrderAsync(order, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return order;
    }

    /// <summary>
    /// Picks one open order to represent the table. New QR orders come first, then POS-source
    /// orders, and ties go to the earliest start.
    /// </summary>
    private static DiningTableDto ToTableDto(DiningTable table)
    {
        var order = table.Orders
            .Where(x => x.ClosedAt is null)
            .OrderBy(candidate => candidate.ExternalOrderStatus == QrStatusNew && IsQrOrder(candidate) ? 0 : 1)
            .ThenBy(candidate => candidate.OrderSource == "POS" ? 0 : 1)
            .ThenBy(candidate => candidate.StartedAt)
            .FirstOrDefault();

        return new DiningTableDto
        {
            Id = table.Id,
            ActiveOrderId = order?.Id,
            OutletId = table.OutletId,
            Code = table.Code,
            Section = table.Section,
            Status = order?.Items.Count > 0 ? DiningTableStatus.Occupied : table.Status,
            GuestCount = order?.Items.Sum(item => item.Quantity) ?? 0,
            ElapsedMinutes = order is null ? 0 : Math.Max(1, (int)(DateTime.UtcNow - order.StartedAt).TotalMinutes),
            Total = order?.Items.Sum(item => item.Quantity * item.UnitPrice) ?? 0m,
            Token = order?.Token,
            HasQrOrder = order is not null && IsQrOrder(order),
            OrderSource = order?.OrderSource ?? "POS",
            ExternalOrderStatus = order?.ExternalOrderStatus ?? string.Empty,
            AcceptedAt = order?.AcceptedAt,
            RejectedAt = order?.RejectedAt,
            Items = order?.Items.Select(item => new TableOrderItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.Product?.Name ?? string.Empty,
                VariantName = item.ProductVariant?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                AvailableStock = AvailableStockFor(item),
                TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                Note = CleanNote(item.Note),
                SourceOrderId = SourceOrderId(item.Note) ?? (order is not null && IsQrOrder(order) ? order.Id : null),
                SourceToken = SourceToken(item.Note) is { Length: > 0 } sourceToken
                    ? sourceToken
                    : order is not null && IsQrOrder(order) ? order.Token : string.Empty,
                Source = SourceLabel(item.Note) is { Length: > 0 } source
                    ? source
                    : order is not null && IsQrOrder(order) ? QrOrderSource : string.Empty
            }).ToList() ?? []
        };
    }

    /// <summary>
    /// Full bill mapping. When the table is not loaded, the outlet id is 0 and the names are empty.
    /// </summary>
    private static TableOrderDto ToOrderDto(TableOrder order)
    {
        return new TableOrderDto
        {
            Id = order.Id,
            DiningTableId = order.DiningTableId,
            OutletId = order.DiningTable?.OutletId ?? 0,
            OutletName = order.DiningTable?.Outlet?.Name ?? string.Empty,
            TableCode = order.DiningTable?.Code ?? string.Empty,
            TableSection = order.DiningTable?.Section ?? string.Empty,
            Token = order.Token,
            CustomerId = order.CustomerId,
            ServiceMode = order.ServiceMode,
            AssignedTo = order.AssignedTo,
            AssignedRole = order.AssignedRole,
            AssignedStaffUserId = order.AssignedStaffUserId,
            AssignedStaffName = order.AssignedStaffName,
            Discount = order.Discount,
            Tax = order.Tax,
            AmountPaid = order.AmountPaid,
            IsSalesReturn = order.IsSalesReturn,
            OrderSource = order.OrderSource,
            ExternalOrderStatus = order.ExternalOrderStatus,
            AcceptedAt = order.AcceptedAt,
            RejectedAt = order.RejectedAt,
            StartedAt = order.StartedAt,
            Items = order.Items.Select(item => new TableOrderItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.Product?.Name ?? string.Empty,
                VariantName = item.ProductVariant?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                AvailableStock = AvailableStockFor(item),
                TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                Note = CleanNote(item.Note),
                SourceOrderId = SourceOrderId(item.Note) ?? (IsQrOrder(order) ? order.Id : null),
                SourceToken = SourceToken(item.Note) is { Length: > 0 } sourceToken
                    ? sourceToken
                    : IsQrOrder(order) ? order.Token : string.Empty,
                Source = SourceLabel(item.Note) is { Length: > 0 } source
                    ? source
                    : IsQrOrder(order) ? QrOrderSource : string.Empty
            }).ToList()
        };
    }

    private static DigitalOrderQueueItemDto ToDigitalOrderQueueItemDto(TableOrder order)
    {
        return new DigitalOrderQueueItemDto
        {
            Id = order.Id,
            OutletId = order.DiningTable?.OutletId ?? 0,
            TableCode = order.DiningTable?.Code ?? string.Empty,
            TableSection = order.DiningTable?.Section ?? string.Empty,
            Token = order.Token,
            OrderSource = order.OrderSource,
            ExternalOrderStatus = order.ClosedAt is not null && string.IsNullOrWhiteSpace(order.ExternalOrderStatus)
                ? "Completed"
                : order.ExternalOrderStatus,
            AssignedTo = order.AssignedTo,
            ItemCount = order.Items.Sum(item => item.Quantity),
            Total = order.Items.Sum(item => item.Quantity * item.UnitPrice),
            StartedAt = order.StartedAt,
            UpdatedAt = order.UpdatedAt,
            AcceptedAt = order.AcceptedAt,
            RejectedAt = order.RejectedAt,
            ClosedAt = order.ClosedAt,
            Items = order.Items.Select(item => new TableOrderItemDto
            {
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.Product?.Name ?? string.Empty,
                VariantName = item.ProductVariant?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                AvailableStock = AvailableStockFor(item),
                TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                Note = CleanNote(item.Note),
                SourceOrderId = SourceOrderId(item.Note) ?? (IsQrOrder(order) ? order.Id : null),
                SourceToken = SourceToken(item.Note) is { Length: > 0 } sourceToken
                    ? sourceToken
                    : IsQrOrder(order) ? order.Token : string.Empty,
                Source = SourceLabel(item.Note) is { Length: > 0 } source
                    ? source
                    : IsQrOrder(order) ? QrOrderSource : string.Empty
            }).ToList()
        };
    }

    /// <summary>
    /// Super admins pass no tenant id, and other users pass their own ClientTenantId.
    /// </summary>
    private async Task<string> ReserveKotNumberAsync(int outletId, CancellationToken cancellationToken)
    {
        var number = await _tableOrders.GetNextKotNumberAsync(
            outletId,
            _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId,
            cancellationToken);
        // Each reserved number is recorded as a "Series"/"ReserveKot" operation keyed by that
        // number, with a KOT reservation payload.
        await _offlineOperations.RecordAsync(
            "Series",
            "ReserveKot",
            number,
            new OutletOfflineSeriesReservationDto
            {
                SeriesType = "KOT",
                LocalNumber = number,
                ReservedAtUtc = DateTime.UtcNow
            },
            cancellationToken);
        return number;
    }

    /// <summary>
    /// Stock a line may use when its bill is edited. An untracked product or variant reports
    /// int.MaxValue.
    /// </summary>
    private static int AvailableStockFor(TableOrderItem item)
    {
        // The variant's setting overrides the product's, and tracking is assumed when neither is
        // loaded.
        var trackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true;
        if (!trackStock)
        {
            return int.MaxValue;
        }

        var stock = item.ProductVariant?.StockQuantity ?? item.Product?.StockQuantity ?? 0;
        // The line's own quantity is added back because it is already held by this bill. For
        // example, stock 4 with a line of 3 reports 7.
        return stock + item.Quantity;
    }

    /// <summary>
    /// A blank note becomes "Regular" and a non-blank note is trimmed. Source metadata is appended
    /// only when an id, token or source is given. For example, ("  no onion ", 42, "K9", "QR")
    /// gives "no onion | SrcId:42 | KOT:K9 | Src:QR".
    /// </summary>
    private static string BuildLineNote(string note, int? sourceOrderId, string sourceToken, string source)
    {
        if (!string.IsNullOrWhiteSpace(sourceToken) || sourceOrderId.HasValue || !string.IsNullOrWhiteSpace(source))
        {
            return AddSourceMetadata(string.IsNullOrWhiteSpace(note) ? "Regular" : note.Trim(), sourceOrderId, sourceToken, source);
        }

        return !string.IsNullOrWhiteSpace(note) ? note.Trim() : "Regular";
    }

    /// <summary>
    /// The note is cleaned first, so any metadata it already holds is replaced rather than
    /// repeated. The segments are always written in the order note, SrcId, KOT, Src.
    /// </summary>
    private static string AddSourceMetadata(string note, int? sourceOrderId, string sourceToken, string source)
    {
        var cleanNote = CleanNote(note);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(cleanNote))
        {
            parts.Add(cleanNote);
        }

        if (sourceOrderId.HasValue)
        {
            parts.Add($"SrcId:{sourceOrderId.Value}");
        }

        if (!string.IsNullOrWhiteSpace(sourceToken))
        {
            parts.Add($"KOT:{sourceToken.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            parts.Add($"Src:{source.Trim()}");
        }

        var encoded = string.Join(" | ", parts);
        // For example, a 95-character encoding keeps only its first 80 characters.
        return encoded.Length <= TableOrderItemNoteMaxLength
            ? encoded
            : encoded[..TableOrderItemNoteMaxLength];
    }

    /// <summary>
    /// Splits the note on '|', trims each piece, drops empty pieces and any piece starting with
    /// SrcId:, KOT: or Src:, then rejoins the rest with " | ". For example, "Regular | SrcId:7 |
    /// KOT:A1" gives "Regular", "a|b" gives "a | b", and an empty note gives "Regular".
    /// </summary>
    private static string CleanNote(string? note)
    {
        var parts = (note ?? string.Empty)
            .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.StartsWith("SrcId:", StringComparison.OrdinalIgnoreCase)
                && !part.StartsWith("KOT:", StringComparison.OrdinalIgnoreCase)
                && !part.StartsWith("Src:", StringComparison.OrdinalIgnoreCase))
            .ToList();

        return parts.Count == 0 ? "Regular" : string.Join(" | ", parts);
    }

    private static int? SourceOrderId(string? note)
    {
        // Returns null when the segment is absent or not a whole number, including a number cut
        // short by the note length limit.
        return int.TryParse(MetadataValue(note, "SrcId:"), out var sourceOrderId) ? sourceOrderId : null;
    }

    private static string SourceToken(string? note)
    {
        // Returns an empty string rather than null when no KOT: segment exists.
        return MetadataValue(note, "KOT:") ?? string.Empty;
    }

    private static string SourceLabel(string? note)
    {
        // Returns an empty string rather than null when no Src: segment exists.
        return MetadataValue(note, "Src:") ?? string.Empty;
    }

    /// <summary>
    /// Combines the three metadata values so they can be compared as one string. For example, full
    /// metadata gives "12:K7:QR", and a plain note gives "::".
    /// </summary>
    private static string SourceKey(string? note)
    {
        return $"{SourceOrderId(note)}:{SourceToken(note)}:{SourceLabel(note)}";
    }

    /// <summary>
    /// Returns the trimmed text after the first segment that starts with the prefix, ignoring case,
    /// or null when no segment does. "SrcId:" segments do not match the "Src:" prefix, because
    /// their fourth character is 'I' rather than ':'.
    /// </summary>
    private static string? MetadataValue(string? note, string prefix)
    {
        var metadataPart = (note ?? string.Empty)
            .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(part => part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        return metadataPart?[prefix.Length..].Trim();
    }

    /// <summary>
    /// Any one test is enough: the QR source, a "QR Menu" assignment, or any line note starting
    /// with "QR" ignoring case. For example, a line note of "qr extra" counts.
    /// </summary>
    private static bool IsQrOrder(TableOrder order)
    {
        return string.Equals(order.OrderSource, QrOrderSource, StringComparison.OrdinalIgnoreCase)
            || string.Equals(order.AssignedTo, "QR Menu", StringComparison.OrdinalIgnoreCase)
            || order.Items.Any(item => item.Note.StartsWith(QrOrderSource, StringComparison.OrdinalIgnoreCase));
    }
}
