/*
 * Builds read-only inventory reports (an overview, a valuation, an ageing report, reorder
 * suggestions, a stock ledger and an audit list) and performs three writes: stock adjustment, tax
 * mapping and availability change. Each report loads all products from the product repository and
 * reshapes them in memory. When a product has variants, the variants replace the base product as
 * report rows. Expiry and supplier lookups come from completed goods receipt lines and are keyed
 * by the same ReorderItemKey string that the row builders later look up. Each write method changes
 * the loaded product entity, stages a movement or an audit record, and commits everything with one
 * SaveChangesAsync call at the end.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class InventoryService : IInventoryService
{
    private readonly IProductRepository _productRepository;
    private readonly IGrnRepository _grnRepository;
    private readonly IStockMovementRepository _stockMovementRepository;
    /// <summary>
    /// Supplies the tenant id, the super-admin flag, permission checks and the display name that
    /// the write paths stamp onto movement and audit records.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Each write method commits through this once, after all of its repository calls. Any
    /// exception thrown before that point leaves nothing persisted.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public InventoryService(
        IProductRepository productRepository,
        IGrnRepository grnRepository,
        IStockMovementRepository stockMovementRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _productRepository = productRepository;
        _grnRepository = grnRepository;
        _stockMovementRepository = stockMovementRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Untracked items still appear in Products, but they are excluded from both counts. The
    /// movement list is mapped directly from the repository's 20 most recent entries, with no
    /// further filtering.
    /// </summary>
    public async Task<InventoryOverviewDto> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        var recentMovements = await _stockMovementRepository.GetRecentAsync(20, cancellationToken);
        // Only completed GRN lines feed the expiry lookup. An item with no dated receipt gets a
        // null LatestExpiryDate, so it is never flagged as expired or near expiry.
        var expiryLookup = LatestExpiryLookup(await _grnRepository.GetCompletedGrnLinesForPurchasePlanningAsync(cancellationToken));
        // Materialised once so the counts and the Products list share the same rows. The iterator
        // reads DateTime.UtcNow when it starts, so running it once also gives every row the same
        // reference date.
        var items = InventoryItems(products, expiryLookup).ToList();

        return new InventoryOverviewDto
        {
            TotalTrackedProducts = items.Count(x => x.TrackStock),
            LowStockCount = items.Count(x => x.TrackStock && x.IsLowStock),
            Products = items.ToList(),
            RecentMovements = recentMovements.Select(movement => new StockMovementDto
            {
                Id = movement.Id,
                OutletId = movement.OutletId,
                OutletName = movement.Outlet?.Name ?? string.Empty,
                ProductId = movement.ProductId,
                ProductVariantId = movement.ProductVariantId,
                ProductName = movement.Product?.Name ?? string.Empty,
                VariantName = movement.ProductVariant?.Name ?? string.Empty,
                DisplayName = DisplayName(movement.Product?.Name ?? string.Empty, movement.ProductVariant?.Name),
                MovementType = movement.MovementType,
                Quantity = movement.Quantity,
                ReferenceType = movement.ReferenceType,
                ReferenceId = movement.ReferenceId,
                Reason = movement.Reason,
                CreatedAt = movement.CreatedAt
            }).ToList()
        };
    }

    /// <summary>
    /// Totals and category groups both come from the same filtered rows, so category subtotals add
    /// up to the overall totals. For example, rows costing 100 and 50 in one category give that
    /// category a CostValue of 150. Categories are listed by descending cost value.
    /// </summary>
    public async Task<InventoryValuationDto> GetValuationAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        var rows = ValuationRows(products).ToList();

        return new InventoryValuationDto
        {
            TotalItems = rows.Count,
            TotalQuantity = rows.Sum(row => row.Quantity),
            TotalCostValue = rows.Sum(row => row.CostValue),
            TotalRetailValue = rows.Sum(row => row.RetailValue),
            TotalPotentialMargin = rows.Sum(row => row.PotentialMargin),
            Rows = rows.OrderBy(row => row.CategoryName).ThenBy(row => row.DisplayName).ToList(),
            Categories = rows.GroupBy(row => string.IsNullOrWhiteSpace(row.CategoryName) ? "Uncategorised" : row.CategoryName)
                .Select(group => new InventoryValuationCategoryDto
                {
                    CategoryName = group.Key,
                    ItemCount = group.Count(),
                    Quantity = group.Sum(row => row.Quantity),
                    CostValue = group.Sum(row => row.CostValue),
                    RetailValue = group.Sum(row => row.RetailValue),
                    PotentialMargin = group.Sum(row => row.PotentialMargin)
                })
                .OrderByDescending(row => row.CostValue)
                .ToList()
        };
    }

    public async Task<InventoryAgeingReportDto> GetAgeingAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        var movements = await _stockMovementRepository.GetAgeingActivityAsync(cancellationToken);
        // Captured once and passed down so that every row measures its age against the same
        // instant.
        var now = DateTime.UtcNow;
        var rows = AgeingRows(products, movements, now).ToList();

        return new InventoryAgeingReportDto
        {
            TotalItems = rows.Count,
            DormantItems = rows.Count(row => row.Bucket == "Dormant"),
            SlowMovingItems = rows.Count(row => row.Bucket == "Slow"),
            DormantStockValue = rows.Where(row => row.Bucket == "Dormant").Sum(row => row.StockValue),
            SlowMovingStockValue = rows.Where(row => row.Bucket == "Slow").Sum(row => row.StockValue),
            Rows = rows.OrderByDescending(row => row.DaysSinceLastSale).ThenByDescending(row => row.StockValue).ThenBy(row => row.DisplayName).ToList(),
            Buckets = rows.GroupBy(row => row.Bucket)
                .Select(group => new InventoryAgeingBucketDto
                {
                    Bucket = group.Key,
                    ItemCount = group.Count(),
                    Quantity = group.Sum(row => row.Quantity),
                    StockValue = group.Sum(row => row.StockValue)
                })
                .OrderBy(row => BucketOrder(row.Bucket))
                .ToList()
        };
    }

    public async Task<InventoryReorderReportDto> GetReorderSuggestionsAsync(CancellationToken cancellationToken = default)
    {
        var products = await _productRepository.GetAllAsync(cancellationToken: cancellationToken);
        var movements = await _stockMovementRepository.GetAgeingActivityAsync(cancellationToken);
        // Maps each item to the supplier on its most recent completed receipt. Items never
        // received from a named supplier get no entry.
        var supplierLookup = LatestSupplierLookup(await _grnRepository.GetCompletedGrnLinesForPurchasePlanningAsync(cancellationToken));
        var now = DateTime.UtcNow;
        var rows = ReorderRows(products, movements, supplierLookup, now).ToList();

        return new InventoryReorderReportDto
        {
            TotalSuggestedItems = rows.Count,
            UrgentItems = rows.Count(row => row.Priority == "Urgent"),
            SuggestedOrderQuantity = rows.Sum(row => row.SuggestedOrderQuantity),
            EstimatedPurchaseCost = rows.Sum(row => row.EstimatedPurchaseCost),
            SupplierGroups = rows.GroupBy(row => new { row.SupplierId, SupplierName = SupplierName(row.SupplierName) })
                .Select(group => new InventoryReorderSupplierGroupDto
                {
                    SupplierId = group.Key.SupplierId,
                    SupplierName = group.Key.SupplierName,
                    ItemCount = group.Count(),
                    SuggestedOrderQuantity = group.Sum(row => row.SuggestedOrderQuantity),
                    EstimatedPurchaseCost = group.Sum(row => row.EstimatedPurchaseCost),
                    UrgentItems = group.Count(row => row.Priority == "Urgent")
                })
                .OrderByDescending(group => group.EstimatedPurchaseCost)
                .ThenBy(group => group.SupplierName)
                .ToList(),
            Rows = rows.OrderBy(row => ReorderPriorityOrder(row.Priority))
                .ThenBy(row => SupplierName(row.SupplierName))
                .ThenByDescending(row => row.EstimatedPurchaseCost)
                .ThenBy(row => row.DisplayName)
                .ToList()
        };
    }

    public async Task<List<StockLedgerLineDto>> GetLedgerAsync(StockLedgerFilterDto filter, CancellationToken cancellationToken = default)
    {
        // A product id is mandatory. Zero or a negative id returns an empty ledger instead of
        // querying all movements.
        if (filter.ProductId <= 0)
        {
            return [];
        }

        // ToUniversalTime treats an Unspecified-kind value as local time. This converts both
        // bounds to UTC to match the stored CreatedAt values.
        var toDate = filter.ToDate?.ToUniversalTime();
        var fromDate = filter.FromDate?.ToUniversalTime();
        // Only the upper date bound goes to the repository. The running balance has to start from
        // the item's first movement, so the lower bound cannot be applied until after the balance
        // has been computed.
        var movements = await _stockMovementRepository.GetLedgerAsync(
            filter.ProductId,
            filter.ProductVariantId,
            filter.OutletId,
            toDate,
            cancellationToken);

        // The balance starts at zero and is only correct if the movements are enumerated oldest
        // first.
        var balance = 0;
        var rows = new List<StockLedgerLineDto>();

        foreach (var movement in movements)
        {
            var inQuantity = 0;
            var outQuantity = 0;
            // StockIn adds, SaleOut subtracts, and Adjustment replaces the balance with its
            // quantity as an absolute count. Any other type leaves the balance unchanged. For
            // example, StockIn 10, SaleOut 3, Adjustment 5, StockIn 2 gives balances 10, 7, 5, 7.
            balance = movement.MovementType switch
            {
                StockMovementType.StockIn => balance + movement.Quantity,
                StockMovementType.SaleOut => balance - movement.Quantity,
                StockMovementType.Adjustment => movement.Quantity,
                _ => balance
            };

            // The in and out columns are filled only for receipts and sales. An adjustment shows
            // zero in both, even though it changes BalanceAfter.
            if (movement.MovementType == StockMovementType.StockIn)
            {
                inQuantity = movement.Quantity;
            }
            else if (movement.MovementType == StockMovementType.SaleOut)
            {
                outQuantity = movement.Quantity;
            }

            rows.Add(new StockLedgerLineDto
            {
                Id = movement.Id,
                OutletId = movement.OutletId,
                OutletName = movement.Outlet?.Name ?? string.Empty,
                ProductId = movement.ProductId,
                ProductVariantId = movement.ProductVariantId,
                ProductName = movement.Product?.Name ?? string.Empty,
                VariantName = movement.ProductVariant?.Name ?? string.Empty,
                DisplayName = DisplayName(movement.Product?.Name ?? string.Empty, movement.ProductVariant?.Name),
                MovementType = movement.MovementType,
                Quantity = movement.Quantity,
                InQuantity = inQuantity,
                OutQuantity = outQuantity,
                ReferenceType = movement.ReferenceType,
                ReferenceId = movement.ReferenceId,
                Reason = movement.Reason,
                CreatedAt = movement.CreatedAt,
                BalanceAfter = balance
            });
        }

        // The lower date bound is applied here, after the balances exist, so each line's
        // BalanceAfter still reflects the movements before fromDate.
        return rows
            .Where(line => !fromDate.HasValue || line.CreatedAt >= fromDate.Value)
            .OrderByDescending(line => line.CreatedAt)
            .ThenByDescending(line => line.Id)
            .Take(Math.Clamp(filter.Take, 20, 1000))
            .ToList();
    }

    /// <summary>
    /// Maps audit entries to DTOs without reordering. The take value is handed straight to the
    /// repository.
    /// </summary>
    public async Task<List<InventoryAuditLogDto>> GetAuditAsync(int take = 100, CancellationToken cancellationToken = default)
    {
        var logs = await _productRepository.GetInventoryAuditAsync(take, cancellationToken);
        return logs.Select(log => new InventoryAuditLogDto
        {
            Id = log.Id,
            ProductId = log.ProductId,
            ProductVariantId = log.ProductVariantId,
            DisplayName = DisplayName(log.Product?.Name ?? string.Empty, log.ProductVariant?.Name),
            Action = log.Action,
            BeforeValue = log.BeforeValue,
            AfterValue = log.AfterValue,
            ActorName = log.ActorName,
            CreatedAt = log.CreatedAt
        }).ToList();
    }

    /// <summary>
    /// The product is loaded before the outlet and reason checks, so a missing product is reported
    /// first. Nothing is written unless every check passes.
    /// </summary>
    public async Task AdjustStockAsync(InventoryAdjustmentDto request, CancellationToken cancellationToken = default)
    {
        var product = await _productRepository.GetByIdAsync(request.ProductId, cancellationToken)
                      ?? throw new BusinessRuleException("Product not found.");
        if (request.OutletId <= 0)
        {
            throw new BusinessRuleException("Outlet is required for stock adjustment.");
        }

        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new BusinessRuleException("Adjustment reason is required.");
        }

        // A requested variant must belong to the loaded product. A variant id from another product
        // is rejected, not ignored.
        var variant = request.ProductVariantId.HasValue
            ? product.Variants.FirstOrDefault(x => x.Id == request.ProductVariantId.Value)
              ?? throw new BusinessRuleException("Selected variant was not found for this product.")
            : null;

        // The variant's own TrackStock flag decides when a variant is given. The product's flag
        // applies only to base-product adjustments.
        var trackStock = variant?.TrackStock ?? product.TrackStock;
        if (!trackStock)
        {
            throw new BusinessRuleException("This product is not stock-tracked.");
        }

        // The starting point is the balance derived from movements for this outlet and item, not
        // the stored StockQuantity.
        var currentBalance = await _stockMovementRepository.GetBalanceAsync(request.OutletId, product.Id, variant?.Id, cancellationToken);
        // Only StockIn and SaleOut are relative. Every other type, including Adjustment, sets the
        // balance to the requested quantity. For example, from a balance of 8, a SaleOut of 10
        // gives -2 and is rejected, while an Adjustment of 3 gives 3.
        var updatedStockQuantity = request.MovementType switch
        {
            StockMovementType.StockIn => currentBalance + request.Quantity,
            StockMovementType.SaleOut => currentBalance - request.Quantity,
            _ => request.Quantity
        };

        // The only numeric check is on the resulting balance. The requested quantity itself is not
        // range-checked.
        if (updatedStockQuantity < 0)
        {
            throw new BusinessRuleException("Stock cannot go below zero. Reduce the quantity or use a stock count adjustment.");
        }

        // The new outlet balance is written to the variant when one was chosen, otherwise to the
        // product.
        if (variant is null)
        {
            product.StockQuantity = updatedStockQuantity;
        }
        else
        {
            variant.StockQuantity = updatedStockQuantity;
        }

        // UpdatedAt is stamped on the product even when only a variant's quantity changed.
        product.UpdatedAt = DateTime.UtcNow;
        _productRepository.Update(product);

        // The movement stores the requested quantity, not the new balance. The ledger replays it
        // the same way, adding or subtracting it for StockIn and SaleOut and taking it as absolute
        // for Adjustment. Super-admin movements get a null tenant id.
        await _stockMovementRepository.AddAsync(new StockMovement
        {
            ClientTenantId = _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId,
            OutletId = request.OutletId,
            ProductId = product.Id,
            ProductVariantId = variant?.Id,
            MovementType = request.MovementType,
            Quantity = request.Quantity,
            ReferenceType = request.ReferenceType,
            ReferenceId = product.Id,
            Reason = request.Reason.Trim(),
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);

        // The product update and the new movement are saved together.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task MapTaxAsync(InventoryTaxMappingDto request, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any lookup, so a caller without permission cannot tell
        // whether the product exists.
        if (!_currentUser.HasPermission("gst.hsn.manage"))
        {
            throw new BusinessRuleException("You do not have permission to update product HSN/GST mapping.");
        }

        var product = await _productRepository.GetByIdAsync(request.ProductId, cancellationToken)
                      ?? throw new BusinessRuleException("Product not found.");
        // The audit "before" text is captured before any field is changed. It is rendered in the
        // same format as the "after" text so the two can be compared directly.
        var before = TaxAuditValue(product);

        product.HsnCode = request.HsnCode.Trim();
        // A blank GST type defaults to "CGST + SGST". The tax rate and cess rate are stored as
        // given, without range checks.
        product.GstType = string.IsNullOrWhiteSpace(request.GstType) ? "CGST + SGST" : request.GstType.Trim();
        product.TaxRate = request.TaxRate;
        product.CessRate = request.CessRate;
        product.UpdatedAt = DateTime.UtcNow;

        _productRepository.Update(product);
        // The variant id is recorded on the audit entry, but every tax field written above belongs
        // to the product.
        await AddInventoryAuditAsync(product, request.ProductVariantId, "GST mapping", before, TaxAuditValue(product), cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task SetAvailabilityAsync(InventoryAvailabilityDto request, CancellationToken cancellationToken = default)
    {
        var product = await _productRepository.GetByIdAsync(request.ProductId, cancellationToken)
                      ?? throw new BusinessRuleException("Product not found.");
        // The ternary nests as product-or-variant. If the requested variant is not found, this
        // evaluates to "Inactive", and the lookup below then throws.
        var before = request.ProductVariantId is null
            ? product.IsActive ? "Available" : "Inactive"
            : product.Variants.FirstOrDefault(item => item.Id == request.ProductVariantId)?.IsActive == true ? "Available" : "Inactive";

        // Deactivating a product leaves its variants' flags untouched. The report builders treat a
        // variant as active only when the product is active too.
        if (request.ProductVariantId.HasValue)
        {
            var variant = product.Variants.FirstOrDefault(item => item.Id == request.ProductVariantId.Value)
                          ?? throw new BusinessRuleException("Selected variant was not found for this product.");
            variant.IsActive = request.IsActive;
        }
        else
        {
            product.IsActive = request.IsActive;
        }

        product.UpdatedAt = DateTime.UtcNow;
        _productRepository.Update(product);
        // The "after" value is taken from the request, not re-read from the entity. Setting the
        // same state again still logs an entry with identical before and after values.
        await AddInventoryAuditAsync(product, request.ProductVariantId, "Availability", before, request.IsActive ? "Available" : "Inactive", cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only stages the audit entry; the caller's SaveChangesAsync commits it. A super admin's entry
    /// takes the product's tenant, and anyone else's takes their own tenant.
    /// </summary>
    private async Task AddInventoryAuditAsync(Product product, int? productVariantId, string action, string beforeValue, string afterValue, CancellationToken cancellationToken)
    {
        await _productRepository.AddInventoryAuditAsync(new InventoryAuditLog
        {
            ClientTenantId = _currentUser.IsSuperAdmin ? product.ClientTenantId : _currentUser.ClientTenantId,
            ProductId = product.Id,
            ProductVariantId = productVariantId,
            Action = action,
            BeforeValue = beforeValue,
            AfterValue = afterValue,
            ActorName = _currentUser.DisplayName,
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// Lazily yields one row per product without variants, or one row per variant sorted by name,
    /// with no base row in that case. Unlike the valuation, this includes inactive and untracked
    /// items. Tax fields and ExpiryAlertDays always come from the product.
    /// </summary>
    private static IEnumerable<InventoryProductDto> InventoryItems(
        IEnumerable<Product> products,
        IReadOnlyDictionary<string, DateTime?> expiryLookup)
    {
        // Expiry checks compare calendar dates against today's UTC date.
        var now = DateTime.UtcNow;
        var today = now.Date;
        foreach (var product in products)
        {
            var variants = product.Variants.OrderBy(variant => variant.Name).ToList();
            if (variants.Count == 0)
            {
                // Products without variants are looked up under the "<id>:base" key, for example
                // "12:base".
                var latestExpiry = expiryLookup.GetValueOrDefault(ReorderItemKey(product.Id, null));
                yield return new InventoryProductDto
                {
                    ProductId = product.Id,
                    ProductName = product.Name,
                    DisplayName = product.Name,
                    CategoryName = product.Category?.Name ?? string.Empty,
                    Barcode = product.Barcode,
                    HsnCode = product.HsnCode,
                    GstType = product.GstType,
                    TaxRate = product.TaxRate,
                    CessRate = product.CessRate,
                    PurchasePrice = product.PurchasePrice,
                    SellingPrice = product.SellingPrice,
                    StockValue = product.StockQuantity * product.PurchasePrice,
                    LatestExpiryDate = latestExpiry,
                    StockQuantity = product.StockQuantity,
                    ReorderLevel = product.ReorderLevel,
                    ExpiryAlertDays = product.ExpiryAlertDays,
                    TrackStock = product.TrackStock,
                    IsLowStock = product.TrackStock && product.StockQuantity <= product.ReorderLevel,
                    IsActive = product.IsActive,
                    IsTaxMapped = IsTaxMapped(product),
                    IsOutOfStock = product.TrackStock && product.StockQuantity <= 0,
                    IsExpired = latestExpiry.HasValue && latestExpiry.Value.Date < today,
                    IsNearExpiry = IsNearExpiry(latestExpiry, product.ExpiryAlertDays, today)
                };
                // Skips the variant loop, because a product without variants has already produced
                // its one row.
                continue;
            }

            foreach (var variant in variants)
            {
                var latestExpiry = expiryLookup.GetValueOrDefault(ReorderItemKey(product.Id, variant.Id));
                yield return new InventoryProductDto
                {
                    ProductId = product.Id,
                    ProductVariantId = variant.Id,
                    ProductName = product.Name,
                    VariantName = variant.Name,
                    DisplayName = DisplayName(product.Name, variant.Name),
                    CategoryName = product.Category?.Name ?? string.Empty,
                    Barcode = variant.Barcode,
                    HsnCode = product.HsnCode,
                    GstType = product.GstType,
                    TaxRate = product.TaxRate,
                    CessRate = product.CessRate,
                    PurchasePrice = variant.PurchasePrice,
                    SellingPrice = variant.SellingPrice,
                    StockValue = variant.StockQuantity * variant.PurchasePrice,
                    LatestExpiryDate = latestExpiry,
                    StockQuantity = variant.StockQuantity,
                    ReorderLevel = variant.ReorderLevel,
                    ExpiryAlertDays = product.ExpiryAlertDays,
                    TrackStock = variant.TrackStock,
                    IsLowStock = variant.TrackStock && variant.StockQuantity <= variant.ReorderLevel,
                    IsActive = product.IsActive && variant.IsActive,
                    IsTaxMapped = IsTaxMapped(product),
                    IsOutOfStock = variant.TrackStock && variant.StockQuantity <= 0,
                    IsExpired = latestExpiry.HasValue && latestExpiry.Value.Date < today,
                    IsNearExpiry = IsNearExpiry(latestExpiry, product.ExpiryAlertDays, today)
                };
            }
        }
    }

    /// <summary>
    /// Group.Max over nullable dates returns the largest non-null value.
    /// </summary>
    private static Dictionary<string, DateTime?> LatestExpiryLookup(IEnumerable<GoodsReceiptNoteLine> lines)
    {
        // This keeps the latest expiry date among receipt lines for each item. Lines with no
        // expiry are ignored, so such items have no entry.
        return lines.Where(line => line.ExpiryDate.HasValue)
            .GroupBy(line => ReorderItemKey(line.ProductId, line.ProductVariantId))
            .ToDictionary(group => group.Key, group => group.Max(line => line.ExpiryDate));
    }

    /// <summary>
    /// True when expiry falls between today and today plus the alert days, both ends included. For
    /// example, with today the 1st and 7 alert days, an expiry on the 8th is near and one on the
    /// 9th is not. Past dates and non-positive alert days always give false.
    /// </summary>
    private static bool IsNearExpiry(DateTime? expiryDate, int expiryAlertDays, DateTime today)
    {
        return expiryDate.HasValue
            && expiryDate.Value.Date >= today
            && expiryAlertDays > 0
            && expiryDate.Value.Date <= today.AddDays(expiryAlertDays);
    }

    /// <summary>
    /// The "0.##" format drops trailing zeros, so 18.00 renders as "18" and 12.50 as "12.5". Blank
    /// fields render as "-".
    /// </summary>
    private static string TaxAuditValue(Product product)
    {
        return $"HSN {DisplayOrDash(product.HsnCode)} | {DisplayOrDash(product.GstType)} | GST {product.TaxRate:0.##}% | Cess {product.CessRate:0.##}%";
    }

    /// <summary>
    /// An HSN code is required, plus at least one of a GST type, a positive tax rate or a positive
    /// cess rate. For example, an HSN code with a blank type and both rates at zero is not mapped.
    /// </summary>
    private static bool IsTaxMapped(Product product)
    {
        return !string.IsNullOrWhiteSpace(product.HsnCode)
            && (!string.IsNullOrWhiteSpace(product.GstType) || product.TaxRate > 0 || product.CessRate > 0);
    }

    /// <summary>
    /// Only active products count. When a product has active variants, only its tracked variants
    /// become rows and the base product is skipped. If every variant is inactive, the base product
    /// is used instead, provided it is tracked.
    /// </summary>
    private static IEnumerable<InventoryValuationRowDto> ValuationRows(IEnumerable<Product> products)
    {
        foreach (var product in products.Where(product => product.IsActive))
        {
            // Variants are filtered to active ones before the count check. This is what makes a
            // product whose variants are all inactive fall through to the base-product branch.
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            if (variants.Count > 0)
            {
                foreach (var variant in variants.Where(variant => variant.TrackStock))
                {
                    yield return new InventoryValuationRowDto
                    {
                        ProductId = product.Id,
                        ProductVariantId = variant.Id,
                        DisplayName = DisplayName(product.Name, variant.Name),
                        CategoryName = product.Category?.Name ?? string.Empty,
                        Barcode = variant.Barcode,
                        BrandName = product.BrandName,
                        CompanyName = product.CompanyName,
                        ProductCode = product.ProductCode,
                        Uom = product.Uom,
                        HsnCode = product.HsnCode,
                        GstType = product.GstType,
                        TaxRate = product.TaxRate,
                        CessRate = product.CessRate,
                        Quantity = variant.StockQuantity,
                        ReorderLevel = variant.ReorderLevel,
                        ReorderQuantity = product.ReorderQuantity,
                        ExpiryAlertDays = product.ExpiryAlertDays,
                        PurchasePrice = variant.PurchasePrice,
                        SellingPrice = variant.SellingPrice,
                        WholesalePrice = product.WholesalePrice,
                        SpecialPrice = product.SpecialPrice,
                        CostValue = variant.StockQuantity * variant.PurchasePrice,
                        RetailValue = variant.StockQuantity * variant.SellingPrice,
                        PotentialMargin = variant.StockQuantity * (variant.SellingPrice - variant.PurchasePrice),
                        IsLowStock = variant.StockQuantity <= variant.ReorderLevel
                    };
                }

                // Prevents a product that has active variants from also producing a base row.
                continue;
            }

            if (product.TrackStock)
            {
                yield return new InventoryValuationRowDto
                {
                    ProductId = product.Id,
                    DisplayName = product.Name,
                    CategoryName = product.Category?.Name ?? string.Empty,
                    Barcode = product.Barcode,
                    BrandName = product.BrandName,
                    CompanyName = product.CompanyName,
                    ProductCode = product.ProductCode,
                    Uom = product.Uom,
                    HsnCode = product.HsnCode,
                    GstType = product.GstType,
                    TaxRate = product.TaxRate,
                    CessRate = product.CessRate,
                    Quantity = product.StockQuantity,
                    ReorderLevel = product.ReorderLevel,
                    ReorderQuantity = product.ReorderQuantity,
                    ExpiryAlertDays = product.ExpiryAlertDays,
                    PurchasePrice = product.PurchasePrice,
                    SellingPrice = product.SellingPrice,
                    WholesalePrice = product.WholesalePrice,
                    SpecialPrice = product.SpecialPrice,
                    CostValue = product.StockQuantity * product.PurchasePrice,
                    RetailValue = product.StockQuantity * product.SellingPrice,
                    PotentialMargin = product.StockQuantity * (product.SellingPrice - product.PurchasePrice),
                    IsLowStock = product.StockQuantity <= product.ReorderLevel
                };
            }
        }
    }

    /// <summary>
    /// Uses the same item selection as the valuation, but leaves out items with zero or negative
    /// stock. The movement list is materialised once and scanned in full for every row.
    /// </summary>
    private static IEnumerable<InventoryAgeingRowDto> AgeingRows(
        IEnumerable<Product> products,
        IEnumerable<StockMovement> movements,
        DateTime now)
    {
        var movementList = movements.ToList();
        foreach (var product in products.Where(product => product.IsActive))
        {
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            if (variants.Count > 0)
            {
                // Only tracked variants with positive stock are aged. Stock-free items have
                // nothing to age.
                foreach (var variant in variants.Where(variant => variant.TrackStock && variant.StockQuantity > 0))
                {
                    yield return BuildAgeingRow(
                        product.Id,
                        variant.Id,
                        DisplayName(product.Name, variant.Name),
                        product.Category?.Name ?? string.Empty,
                        variant.Barcode,
                        product.BrandName,
                        product.CompanyName,
                        product.ProductCode,
                        product.Uom,
                        product.HsnCode,
                        product.GstType,
                        product.TaxRate,
                        product.ExpiryAlertDays,
                        variant.StockQuantity,
                        variant.PurchasePrice,
                        product.CreatedAt,
                        movementList,
                        now);
                }

                continue;
            }

            if (product.TrackStock && product.StockQuantity > 0)
            {
                yield return BuildAgeingRow(
                    product.Id,
                    null,
                    product.Name,
                    product.Category?.Name ?? string.Empty,
                    product.Barcode,
                    product.BrandName,
                    product.CompanyName,
                    product.ProductCode,
                    product.Uom,
                    product.HsnCode,
                    product.GstType,
                    product.TaxRate,
                    product.ExpiryAlertDays,
                    product.StockQuantity,
                    product.PurchasePrice,
                    product.CreatedAt,
                    movementList,
                    now);
            }
        }
    }

    /// <summary>
    /// Selects items the same way as the valuation. BuildReorderRow returns null for items that do
    /// not need ordering, and those are dropped.
    /// </summary>
    private static IEnumerable<InventoryReorderRowDto> ReorderRows(
        IEnumerable<Product> products,
        IEnumerable<StockMovement> movements,
        IReadOnlyDictionary<string, ReorderSupplierLink> supplierLookup,
        DateTime now)
    {
        // Materialised once so the repository result is not enumerated again for every item.
        var movementList = movements.ToList();
        foreach (var product in products.Where(product => product.IsActive))
        {
            var variants = product.Variants.Where(variant => variant.IsActive).OrderBy(variant => variant.Name).ToList();
            if (variants.Count > 0)
            {
                foreach (var variant in variants.Where(variant => variant.TrackStock))
                {
                    var row = BuildReorderRow(
                        product.Id,
                        variant.Id,
                        DisplayName(product.Name, variant.Name),
                        product.Category?.Name ?? string.Empty,
                        variant.Barcode,
                        product.BrandName,
                        product.CompanyName,
                        product.ProductCode,
                        product.Uom,
                        product.HsnCode,
                        product.GstType,
                        product.TaxRate,
                        supplierLookup.GetValueOrDefault(ReorderItemKey(product.Id, variant.Id)),
                        variant.StockQuantity,
                        variant.ReorderLevel,
                        product.ReorderQuantity,
                        variant.PurchasePrice,
                        movementList,
                        now);
                    if (row is not null)
                    {
                        yield return row;
                    }
                }

                continue;
            }

            if (product.TrackStock)
            {
                var row = BuildReorderRow(
                    product.Id,
                    null,
                    product.Name,
                    product.Category?.Name ?? string.Empty,
                    product.Barcode,
                    product.BrandName,
                    product.CompanyName,
                    product.ProductCode,
                    product.Uom,
                    product.HsnCode,
                    product.GstType,
                    product.TaxRate,
                    supplierLookup.GetValueOrDefault(ReorderItemKey(product.Id, null)),
                    product.StockQuantity,
                    product.ReorderLevel,
                    product.ReorderQuantity,
                    product.PurchasePrice,
                    movementList,
                    now);
                if (row is not null)
                {
                    yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Works from the last 30 days of sales. Average daily sale = sold / 30, rounded to 2 places.
    /// Reorder point = the larger of reorder level and 7 days of sales. Target = the larger of
    /// twice the reorder level and 14 days of sales. Example: 45 sold with level 10 gives average
    /// 1.5, point max(10, 11) = 11 and target max(20, 21) = 21. Stock 12 returns null, stock 11
    /// gives Watch for 10 units, and stock 0 gives Urgent for 21.
    /// </summary>
    private static InventoryReorderRowDto? BuildReorderRow(
        int productId,
        int? productVariantId,
        string displayName,
        string categoryName,
        string barcode,
        string brandName,
        string companyName,
        string productCode,
        string uom,
        string hsnCode,
        string gstType,
        decimal taxRate,
        ReorderSupplierLink? supplier,
        int currentStock,
        int reorderLevel,
        int reorderQuantity,
        decimal purchasePrice,
        List<StockMovement> movements,
        DateTime now)
    {
        // Sales are recognised by their customer-invoice reference, not by movement type.
        // Quantities are summed as stored.
        var sold30Days = movements
            .Where(movement => movement.ProductId == productId
                && movement.ProductVariantId == productVariantId
                && movement.ReferenceType == ReferenceType.CustomerInvoice
                && movement.CreatedAt >= now.AddDays(-30))
            .Sum(movement => movement.Quantity);

        var averageDailySale = Math.Round(sold30Days / 30m, 2);
        // Ceiling rounds any fraction up, so an average of 0.1 per day still yields one unit of
        // safety stock.
        var safetyStockFromSales = (int)Math.Ceiling(averageDailySale * 7);
        var coverageTarget = (int)Math.Ceiling(averageDailySale * 14);
        var reorderPoint = Math.Max(reorderLevel, safetyStockFromSales);
        var targetStock = Math.Max(reorderLevel * 2, coverageTarget);

        // Reached only when the reorder level is zero or negative and there were no recent sales.
        if (targetStock <= 0)
        {
            targetStock = reorderLevel;
        }

        // An item is skipped when it is above its reorder level and either has no recent sales or
        // is above its sales-based reorder point.
        if (currentStock > reorderLevel && (averageDailySale <= 0 || currentStock > reorderPoint))
        {
            return null;
        }

        // At least one unit is always suggested, even when stock already meets the target.
        var suggestedOrderQuantity = Math.Max(1, targetStock - currentStock);
        // Urgent means no stock at all. High means at or below the configured level. Watch means
        // above the level but at or below the sales-based reorder point.
        var priority = currentStock <= 0 ? "Urgent" : currentStock <= reorderLevel ? "High" : "Watch";

        return new InventoryReorderRowDto
        {
            ProductId = productId,
            ProductVariantId = productVariantId,
            DisplayName = displayName,
            CategoryName = categoryName,
            Barcode = barcode,
            BrandName = brandName,
            CompanyName = companyName,
            ProductCode = productCode,
            Uom = uom,
            HsnCode = hsnCode,
            GstType = gstType,
            TaxRate = taxRate,
            SupplierId = supplier?.SupplierId,
            SupplierName = supplier?.SupplierName ?? string.Empty,
            LastPurchasedAt = supplier?.LastPurchasedAt,
            CurrentStock = currentStock,
            ReorderLevel = reorderLevel,
            ReorderQuantity = reorderQuantity,
            Sold30Days = sold30Days,
            AverageDailySale = averageDailySale,
            SuggestedOrderQuantity = suggestedOrderQuantity,
            PurchasePrice = purchasePrice,
            EstimatedPurchaseCost = suggestedOrderQuantity * purchasePrice,
            Priority = priority,
            Reason = ReorderReason(priority, currentStock, reorderLevel, averageDailySale)
        };
    }

    /// <summary>
    /// Lines whose receipt or supplier is not loaded are dropped, so those items have no supplier
    /// entry.
    /// </summary>
    private static Dictionary<string, ReorderSupplierLink> LatestSupplierLookup(IEnumerable<GoodsReceiptNoteLine> lines)
    {
        return lines
            .Where(line => line.GoodsReceiptNote?.Supplier is not null)
            .GroupBy(line => ReorderItemKey(line.ProductId, line.ProductVariantId))
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // The newest receipt wins, using the completion time and falling back to the
                    // GRN date. A higher GRN id breaks ties, so the choice is deterministic.
                    var line = group.OrderByDescending(item => item.GoodsReceiptNote!.CompletedAt ?? item.GoodsReceiptNote.GrnDate)
                        .ThenByDescending(item => item.GoodsReceiptNoteId)
                        .First();
                    return new ReorderSupplierLink(
                        line.GoodsReceiptNote!.SupplierId,
                        line.GoodsReceiptNote.Supplier!.Name,
                        line.GoodsReceiptNote.CompletedAt ?? line.GoodsReceiptNote.GrnDate);
                });
    }

    /// <summary>
    /// Holds the latest supplier found for one item, along with the date of the receipt it came
    /// from.
    /// </summary>
    private sealed record ReorderSupplierLink(int SupplierId, string SupplierName, DateTime LastPurchasedAt);

    /// <summary>
    /// Produces "12:base" for a base product and "12:7" for variant 7. Both lookups and their
    /// consumers must build keys through this method so the formats match.
    /// </summary>
    private static string ReorderItemKey(int productId, int? productVariantId)
    {
        return $"{productId}:{productVariantId?.ToString() ?? "base"}";
    }

    /// <summary>
    /// Blank names collapse to one label. Supplier grouping and row sorting both use that label, so
    /// rows without a supplier stay together.
    /// </summary>
    private static string SupplierName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "No supplier history" : value.Trim();
    }

    /// <summary>
    /// The text depends only on the priority. Watch rows quote the average daily sale, for example
    /// "Selling 1.5/day; nearing safety stock".
    /// </summary>
    private static string ReorderReason(string priority, int currentStock, int reorderLevel, decimal averageDailySale)
    {
        return priority switch
        {
            "Urgent" => "Out of stock",
            "High" => $"At or below reorder level {reorderLevel}",
            _ => $"Selling {averageDailySale:0.##}/day; nearing safety stock"
        };
    }

    /// <summary>
    /// Gives the sort rank for priorities. Any value not listed sorts last.
    /// </summary>
    private static int ReorderPriorityOrder(string priority)
    {
        return priority switch
        {
            "Urgent" => 1,
            "High" => 2,
            "Watch" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// Ages an item from its last sale, falling back to its last stock-in, then to the product's
    /// creation date. Only movements the repository returned for ageing are considered. Variants
    /// fall back to the parent product's creation date.
    /// </summary>
    private static InventoryAgeingRowDto BuildAgeingRow(
        int productId,
        int? productVariantId,
        string displayName,
        string categoryName,
        string barcode,
        string brandName,
        string companyName,
        string productCode,
        string uom,
        string hsnCode,
        string gstType,
        decimal taxRate,
        int expiryAlertDays,
        int quantity,
        decimal purchasePrice,
        DateTime productCreatedAt,
        List<StockMovement> movements,
        DateTime now)
    {
        var itemMovements = movements
            .Where(movement => movement.ProductId == productId && movement.ProductVariantId == productVariantId)
            .ToList();
        var saleMovements = itemMovements
            .Where(movement => movement.ReferenceType == ReferenceType.CustomerInvoice)
            .ToList();
        // Casting to DateTime? makes Max return null for an empty list instead of throwing.
        var lastSoldAt = saleMovements.Max(movement => (DateTime?)movement.CreatedAt);
        var lastReceivedAt = itemMovements.Where(movement => movement.MovementType == StockMovementType.StockIn).Max(movement => (DateTime?)movement.CreatedAt);
        var agingAnchor = lastSoldAt ?? lastReceivedAt ?? productCreatedAt;
        // Partial days are floored and future anchors are clamped to zero. For example, a sale
        // 45.7 days ago gives 45.
        var days = Math.Max(0, (int)Math.Floor((now - agingAnchor).TotalDays));
        var bucket = AgeingBucket(lastSoldAt, days);

        return new InventoryAgeingRowDto
        {
            ProductId = productId,
            ProductVariantId = productVariantId,
            DisplayName = displayName,
            CategoryName = categoryName,
            Barcode = barcode,
            BrandName = brandName,
            CompanyName = companyName,
            ProductCode = productCode,
            Uom = uom,
            HsnCode = hsnCode,
            GstType = gstType,
            TaxRate = taxRate,
            ExpiryAlertDays = expiryAlertDays,
            Quantity = quantity,
            PurchasePrice = purchasePrice,
            StockValue = quantity * purchasePrice,
            LastSoldAt = lastSoldAt,
            LastReceivedAt = lastReceivedAt,
            DaysSinceLastSale = days,
            QuantitySold30Days = saleMovements.Where(movement => movement.CreatedAt >= now.AddDays(-30)).Sum(movement => movement.Quantity),
            QuantitySold90Days = saleMovements.Where(movement => movement.CreatedAt >= now.AddDays(-90)).Sum(movement => movement.Quantity),
            Bucket = bucket,
            Recommendation = AgeingRecommendation(bucket, lastSoldAt)
        };
    }

    /// <summary>
    /// Boundaries are inclusive: 30 is Fresh, 31 to 60 is Watch, 61 to 90 is Slow, and over 90 is
    /// Dormant.
    /// </summary>
    private static string AgeingBucket(DateTime? lastSoldAt, int days)
    {
        // An item that has never sold becomes Dormant once its anchor is more than 30 days old.
        // For example, a receipt 40 days ago with no sales gives Dormant, not Watch.
        if (!lastSoldAt.HasValue && days > 30)
        {
            return "Dormant";
        }

        return days switch
        {
            <= 30 => "Fresh",
            <= 60 => "Watch",
            <= 90 => "Slow",
            _ => "Dormant"
        };
    }

    /// <summary>
    /// The Dormant text depends on whether any sale was found, so it separates stale sellers from
    /// items that have never sold.
    /// </summary>
    private static string AgeingRecommendation(string bucket, DateTime? lastSoldAt)
    {
        return bucket switch
        {
            "Fresh" => "Healthy movement",
            "Watch" => "Monitor demand",
            "Slow" => "Review price or display",
            _ => lastSoldAt.HasValue ? "Consider discount or return" : "No sale recorded"
        };
    }

    /// <summary>
    /// Gives the display rank for buckets in the ageing summary. Any unlisted bucket sorts last.
    /// </summary>
    private static int BucketOrder(string bucket)
    {
        return bucket switch
        {
            "Fresh" => 1,
            "Watch" => 2,
            "Slow" => 3,
            "Dormant" => 4,
            _ => 5
        };
    }

    /// <summary>
    /// A blank or null variant name yields just the product name. Otherwise the result is "Product
    /// - Variant".
    /// </summary>
    private static string DisplayName(string productName, string? variantName)
    {
        return string.IsNullOrWhiteSpace(variantName) ? productName : $"{productName} - {variantName}";
    }

    /// <summary>
    /// Blank values render as "-" and other values are trimmed, which keeps the audit text
    /// readable.
    /// </summary>
    private static string DisplayOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }
}
