/*
 * Manages suppliers, goods receipt notes (GRNs) and purchase returns against completed GRNs for a
 * point-of-sale backend, turning request DTOs into entities and entities back into DTOs. Draft and
 * completed GRNs share one save path: it checks the outlet and supplier, rebuilds every line,
 * recomputes totals and saves. Completing a GRN also adds stock, registers serial- or
 * batch-tracked units and updates the linked purchase order, all inside one unit-of-work
 * transaction. Purchase returns check each quantity against what is still returnable on the GRN
 * line, save the return, then remove stock and log a movement per line.
 */
using System.Text.Json;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

/// <summary>
/// Every write goes through the injected repositories and is persisted only when
/// _unitOfWork.SaveChangesAsync runs, so entity changes made by the private helpers take effect at
/// the caller's next save.
/// </summary>
public class GrnService : IGrnService
{
    private readonly IGrnRepository _repository;
    private readonly IPurchaseOrderRepository _purchaseOrderRepository;
    private readonly IRetailInventoryRepository _retailInventoryRepository;
    private readonly ITenantFeatureRepository _tenantFeatureRepository;
    /// <summary>
    /// Supplies the caller's tenant, super-admin flag, role code and permissions; these drive
    /// tenant checks on outlets, the tenant given to new suppliers and GRNs, and RequirePermission.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Shared by every write method for saving changes, and by the GRN completion path for
    /// beginning, committing and rolling back its transaction.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public GrnService(
        IGrnRepository repository,
        IPurchaseOrderRepository purchaseOrderRepository,
        IRetailInventoryRepository retailInventoryRepository,
        ITenantFeatureRepository tenantFeatureRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _purchaseOrderRepository = purchaseOrderRepository;
        _retailInventoryRepository = retailInventoryRepository;
        _tenantFeatureRepository = tenantFeatureRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<SupplierDto>> GetSuppliersAsync(CancellationToken cancellationToken = default)
        => (await _repository.GetSuppliersAsync(cancellationToken)).Select(ToSupplierDto).ToList();

    /// <summary>
    /// Creates a supplier when request.Id is 0 or less, otherwise loads and updates the existing
    /// one; a positive Id that matches nothing throws instead of creating a new record.
    /// </summary>
    public async Task<SupplierDto> SaveSupplierAsync(SupplierUpsertDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new BusinessRuleException("Supplier name is required.");

        var now = DateTime.UtcNow;
        Supplier supplier;
        if (request.Id > 0)
        {
            supplier = await _repository.GetSupplierAsync(request.Id, cancellationToken)
                ?? throw new BusinessRuleException("Supplier not found.");
        }
        else
        {
            // A new supplier takes the caller's tenant and keeps Id 0 until saved, which is what
            // decides add versus update further down.
            supplier = new Supplier { ClientTenantId = _currentUser.ClientTenantId, CreatedAt = now };
        }

        supplier.Name = request.Name.Trim();
        supplier.Phone = request.Phone.Trim();
        supplier.Gstin = request.Gstin.Trim();
        supplier.Address = request.Address.Trim();
        supplier.IsActive = request.IsActive;
        supplier.UpdatedAt = now;

        if (supplier.Id == 0) await _repository.AddSupplierAsync(supplier, cancellationToken);
        else _repository.UpdateSupplier(supplier);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return ToSupplierDto(supplier);
    }

    /// <summary>
    /// Suppliers that appear in any GRN history are refused here, so receipt records never point at
    /// a removed supplier; the message tells the user to deactivate the supplier instead.
    /// </summary>
    public async Task DeleteSupplierAsync(int id, CancellationToken cancellationToken = default)
    {
        var supplier = await _repository.GetSupplierAsync(id, cancellationToken)
            ?? throw new BusinessRuleException("Supplier not found.");

        if (await _repository.SupplierHasReceiptsAsync(id, cancellationToken))
            throw new BusinessRuleException("Supplier cannot be deleted because it is already used in GRN history. Mark it inactive instead.");

        _repository.RemoveSupplier(supplier);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<GrnListDto>> GetGrnsAsync(GrnFilterDto filter, CancellationToken cancellationToken = default)
        => (await _repository.GetGrnsAsync(filter, cancellationToken)).Select(ToListDto).ToList();

    public async Task<GrnDetailDto?> GetGrnAsync(int id, CancellationToken cancellationToken = default)
    {
        var grn = await _repository.GetGrnAsync(id, cancellationToken);
        return grn is null ? null : ToDetailDto(grn);
    }

    public async Task<List<PurchaseReturnDto>> GetPurchaseReturnsAsync(PurchaseReturnFilterDto filter, CancellationToken cancellationToken = default)
        => (await _repository.GetPurchaseReturnsAsync(filter, cancellationToken)).Select(ToPurchaseReturnDto).ToList();

    public async Task<PurchaseReturnDto?> GetPurchaseReturnAsync(int id, CancellationToken cancellationToken = default)
    {
        var purchaseReturn = await _repository.GetPurchaseReturnAsync(id, cancellationToken);
        return purchaseReturn is null ? null : ToPurchaseReturnDto(purchaseReturn);
    }

    /// <summary>
    /// Draft and complete share SaveAsync; the flag alone decides the status, the transaction and
    /// whether stock and purchase orders change.
    /// </summary>
    public Task<GrnDetailDto> SaveDraftAsync(GrnUpsertDto request, CancellationToken cancellationToken = default)
        => SaveAsync(request, complete: false, cancellationToken);

    public Task<GrnDetailDto> CompleteAsync(GrnUpsertDto request, CancellationToken cancellationToken = default)
        => SaveAsync(request, complete: true, cancellationToken);

    /// <summary>
    /// Builds a purchase return from a completed GRN, checking each requested quantity against what
    /// remains returnable, then removes the returned stock.
    /// </summary>
    public async Task<PurchaseReturnDto> CreatePurchaseReturnAsync(PurchaseReturnCreateDto request, CancellationToken cancellationToken = default)
    {
        var grn = await _repository.GetGrnAsync(request.GoodsReceiptNoteId, cancellationToken)
            ?? throw new BusinessRuleException("GRN not found.");
        if (grn.Status != "Completed")
            throw new BusinessRuleException("Purchase return can be created only for completed GRNs.");
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Select at least one item quantity to return.");

        // A blank or whitespace reason becomes the default text "Purchase return".
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? "Purchase return" : request.Reason.Trim();
        var now = DateTime.UtcNow;
        var purchaseReturn = new PurchaseReturn
        {
            ClientTenantId = grn.ClientTenantId,
            GoodsReceiptNoteId = grn.Id,
            OutletId = grn.OutletId,
            SupplierId = grn.SupplierId,
            ReturnNumber = await NextPurchaseReturnNumberAsync(cancellationToken),
            ReturnDate = now,
            Reason = reason,
            Notes = request.Notes.Trim(),
            CreatedAt = now
        };

        // Lines asking for zero or a negative quantity are skipped silently, so a request made
        // only of such lines passes the earlier count check and fails at the empty-lines check
        // below.
        foreach (var requestedLine in request.Lines.Where(line => line.QuantityReturned > 0))
        {
            var grnLine = grn.Lines.FirstOrDefault(line => line.Id == requestedLine.GoodsReceiptNoteLineId)
                ?? throw new BusinessRuleException("One of the selected GRN lines was not found.");
            var alreadyReturned = grn.PurchaseReturns
                .SelectMany(x => x.Lines)
                .Where(line => line.GoodsReceiptNoteLineId == grnLine.Id)
                .Sum(line => line.QuantityReturned);
            // Free units count as returnable along with paid ones, less what earlier returns on
            // this GRN line already took. Example: 10 received plus 2 free with 3 returned before
            // gives 9, so a request for 10 throws.
            var availableToReturn = grnLine.QuantityReceived + grnLine.FreeQuantity - alreadyReturned;
            if (requestedLine.QuantityReturned > availableToReturn)
                throw new BusinessRuleException($"{grnLine.ProductNameSnapshot} has only {availableToReturn} returnable quantity.");

            // Unit cost is the GRN line's tax-inclusive cost, so a return of 4 at 52.50 gives a
            // line total of 210.00.
            purchaseReturn.Lines.Add(new PurchaseReturnLine
            {
                GoodsReceiptNoteLineId = grnLine.Id,
                ProductId = grnLine.ProductId,
                ProductVariantId = grnLine.ProductVariantId,
                ProductNameSnapshot = grnLine.ProductNameSnapshot,
                VariantNameSnapshot = grnLine.VariantNameSnapshot,
                QuantityReturned = requestedLine.QuantityReturned,
                UnitCost = grnLine.CostPriceIncludingTax,
                LineTotal = grnLine.CostPriceIncludingTax * requestedLine.QuantityReturned
            });
        }

        if (purchaseReturn.Lines.Count == 0)
            throw new BusinessRuleException("Enter return quantity for at least one item.");

        // ItemCount is the sum of returned quantities, not the number of lines.
        purchaseReturn.ItemCount = purchaseReturn.Lines.Sum(line => line.QuantityReturned);
        purchaseReturn.TotalAmount = purchaseReturn.Lines.Sum(line => line.LineTotal);
        await _repository.AddPurchaseReturnAsync(purchaseReturn, cancellationToken);
        // The return is saved first so that its Id exists before the stock movements below store
        // it as their reference.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Each line's stock-out can throw on insufficient stock; this happens after the return
        // itself has been saved.
        foreach (var line in purchaseReturn.Lines)
            await ApplyReturnStockOutAsync(line, purchaseReturn.Id, grn.OutletId, grn.ClientTenantId, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return ToPurchaseReturnDto(purchaseReturn, grn);
    }

    /// <summary>
    /// Shared by drafts and completions. It checks that the outlet exists and belongs to the caller
    /// (super admins may pick any outlet), that the supplier exists and is active, and that at
    /// least one line is present.
    /// </summary>
    private async Task<GrnDetailDto> SaveAsync(GrnUpsertDto request, bool complete, CancellationToken cancellationToken)
    {
        var outlet = await _repository.GetOutletAsync(request.OutletId, cancellationToken)
            ?? throw new BusinessRuleException("Outlet is required for GRN.");
        if (!_currentUser.IsSuperAdmin && outlet.ClientTenantId != _currentUser.ClientTenantId)
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");

        var supplier = await _repository.GetSupplierAsync(request.SupplierId, cancellationToken)
            ?? throw new BusinessRuleException("Supplier is required for GRN.");
        if (!supplier.IsActive)
            throw new BusinessRuleException("Selected supplier is inactive.");
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Add at least one received item before saving GRN.");

        var now = DateTime.UtcNow;
        GoodsReceiptNote grn;
        if (request.Id > 0)
        {
            grn = await _repository.GetGrnAsync(request.Id, cancellationToken)
                ?? throw new BusinessRuleException("GRN not found.");
        }
        else
        {
            grn = new GoodsReceiptNote
            {
                ClientTenantId = _currentUser.IsSuperAdmin ? outlet.ClientTenantId : _currentUser.ClientTenantId,
                GrnNumber = await NextGrnNumberAsync(cancellationToken),
                CreatedAt = now
            };
        }

        // A GRN loaded as Completed cannot be saved again through either path, so stock is added
        // at most once per GRN by this method.
        if (grn.Status == "Completed")
            throw new BusinessRuleException("Completed GRN cannot be edited.");

        grn.OutletId = outlet.Id;
        grn.SupplierId = supplier.Id;
        grn.SupplierInvoiceNumber = request.SupplierInvoiceNumber.Trim();
        // Only the date part of GRN and invoice dates is stored, with the time of day dropped.
        grn.GrnDate = request.GrnDate.Date;
        grn.SupplierInvoiceDate = request.SupplierInvoiceDate?.Date;
        grn.HasPurchaseOrder = request.HasPurchaseOrder;
        grn.PurchaseOrderNumber = request.PurchaseOrderNumber.Trim();
        grn.GstType = request.GstType.Trim();
        grn.OtherCharges = request.OtherCharges;
        grn.AmountPaid = request.AmountPaid;
        grn.Notes = request.Notes.Trim();
        grn.UpdatedAt = now;
        grn.Status = complete ? "Completed" : "Draft";
        // Saving as a draft clears CompletedAt.
        grn.CompletedAt = complete ? now : null;

        // Lines are never merged: all existing lines are cleared and rebuilt from the request, so
        // the request must carry the full line set on every save.
        grn.Lines.Clear();
        foreach (var requestedLine in request.Lines)
            grn.Lines.Add(await BuildLineAsync(requestedLine, cancellationToken));

        // Totals are recomputed from the freshly built lines before saving, so the stored header
        // always matches its lines.
        Recalculate(grn);

        if (grn.Id == 0) await _repository.AddGrnAsync(grn, cancellationToken);
        else _repository.UpdateGrn(grn);

        // Only completion uses a transaction; a draft is a single SaveChanges and needs no
        // rollback.
        if (complete)
        {
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
        }

        try
        {
            // This first save gives the GRN and its lines their Ids, which the stock movements and
            // purchase-order update rely on.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            if (complete)
            {
                for (var index = 0; index < grn.Lines.Count; index++)
                {
                    // Pairs each saved line with the request line at the same position to reach
                    // its serial numbers, so this relies on grn.Lines keeping the order in which
                    // lines were added above.
                    var line = grn.Lines.ElementAt(index);
                    var requestedLine = request.Lines[index];
                    var product = await _repository.GetProductAsync(line.ProductId, cancellationToken)
                        ?? throw new BusinessRuleException("Received product was not found.");

                    // Only serial- and batch-tracked products go to the retail inventory
                    // repository; other products get stock only through ApplyStockInAsync.
                    if (product.TrackingMode is "Serial" or "Batch")
                    {
                        var featureCode = product.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY";
                        // A disabled tenant feature or a missing permission raises
                        // UnauthorizedAccessException rather than a business-rule error, and the
                        // catch below rolls back the whole completion.
                        if (!await _tenantFeatureRepository.IsEnabledAsync(grn.ClientTenantId, featureCode, cancellationToken))
                            throw new UnauthorizedAccessException($"The {product.TrackingMode.ToLowerInvariant()} inventory module is not enabled for this business.");
                        var permission = product.TrackingMode == "Serial" ? "retail.serial.receive" : "retail.batch.receive";
                        RequirePermission(permission, $"Your role cannot receive {product.TrackingMode.ToLowerInvariant()}-tracked stock.");
                        await _retailInventoryRepository.ReceiveAsync(
                            grn.ClientTenantId,
                            grn.OutletId,
                            line.ProductId,
                            line.ProductVariantId,
                            product.TrackingMode,
                            line.QuantityReceived + line.FreeQuantity,
                            line.BatchNumber,
                            line.ExpiryDate,
                            line.CostPriceIncludingTax,
                            requestedLine.SerialNumbers,
                            cancellationToken);
                    }
                }

                // Stock-in, purchase-order status and the final save all run inside the same
                // transaction, so a failure anywhere from the first save to the commit undoes the
                // whole completion.
                await ApplyStockInAsync(grn, cancellationToken);
                await UpdatePurchaseOrderStatusAsync(grn, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            }
        }
        catch
        {
            if (complete)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            }

            // The original exception is rethrown after any rollback, so callers still see the
            // business or authorization error.
            throw;
        }

        return ToDetailDto(grn);
    }

    /// <summary>
    /// Sets the linked purchase order's status from this GRN's quantities only; quantities from
    /// earlier GRNs against the same order are not added in.
    /// </summary>
    private async Task UpdatePurchaseOrderStatusAsync(GoodsReceiptNote grn, CancellationToken cancellationToken)
    {
        // Nothing changes when the GRN has no purchase-order flag, no number, or a number that
        // matches no order.
        if (!grn.HasPurchaseOrder || string.IsNullOrWhiteSpace(grn.PurchaseOrderNumber)) return;
        var purchaseOrder = await _purchaseOrderRepository.GetByNumberAsync(grn.PurchaseOrderNumber.Trim(), cancellationToken);
        if (purchaseOrder is null) return;

        // Quantities are grouped by product and variant, free units included, so two GRN lines for
        // the same item add together before the comparison.
        var receivedByLine = grn.Lines
            .GroupBy(line => new { line.ProductId, line.ProductVariantId })
            .ToDictionary(group => group.Key, group => group.Sum(line => line.QuantityReceived + line.FreeQuantity));

        var anyReceived = receivedByLine.Values.Any(quantity => quantity > 0);
        // Example: order lines A wanting 10 and B wanting 5, GRN A 8 plus 2 free and B 3, gives A
        // 10 and B 3, so the order becomes Partially Received. An order with no lines is never
        // marked Received.
        var allReceived = purchaseOrder.Lines.Count > 0 && purchaseOrder.Lines.All(line =>
            receivedByLine.TryGetValue(new { line.ProductId, line.ProductVariantId }, out var quantity) && quantity >= line.SuggestedQuantity);
        // When nothing was received the existing status is kept, though UpdatedAt is still
        // refreshed.
        purchaseOrder.Status = allReceived ? "Received" : anyReceived ? "Partially Received" : purchaseOrder.Status;
        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        _purchaseOrderRepository.Update(purchaseOrder);
    }

    /// <summary>
    /// Validates one requested line and snapshots product data onto it, so later product renames or
    /// barcode changes do not alter past GRNs.
    /// </summary>
    private async Task<GoodsReceiptNoteLine> BuildLineAsync(GrnLineUpsertDto request, CancellationToken cancellationToken)
    {
        if (request.QuantityReceived < 0 || request.FreeQuantity < 0)
            throw new BusinessRuleException("Received and free quantities cannot be negative.");
        if (request.Mrp < 0 || request.CostPriceExcludingTax < 0 || request.CostPriceIncludingTax < 0 || request.SellingPrice < 0)
            throw new BusinessRuleException("Prices cannot be negative.");
        if (request.TaxRate < 0 || request.DiscountAmount < 0)
            throw new BusinessRuleException("Tax rate and discount cannot be negative.");

        var product = await _repository.GetProductAsync(request.ProductId, cancellationToken)
            ?? throw new BusinessRuleException("Selected product was not found.");

        ProductVariant? variant = null;
        if (request.ProductVariantId.HasValue)
        {
            // A variant id must belong to the chosen product's own variants; otherwise the line is
            // rejected.
            variant = product.Variants.FirstOrDefault(x => x.Id == request.ProductVariantId.Value)
                ?? throw new BusinessRuleException("Selected variant does not belong to the product.");
        }

        // Only paid quantity is priced; free units add stock but no cost. Example: cost 50
        // excluding tax, 10 received, 12 percent tax, 20 discount gives subtotal 500, tax 60 and
        // line total 540.
        var lineSubtotal = request.CostPriceExcludingTax * request.QuantityReceived;
        var tax = lineSubtotal * request.TaxRate / 100m;
        var discount = request.DiscountAmount;
        // The line total is clamped at zero when the discount exceeds subtotal plus tax.
        var lineTotal = Math.Max(0, lineSubtotal + tax - discount);

        return new GoodsReceiptNoteLine
        {
            ProductId = product.Id,
            ProductVariantId = variant?.Id,
            ProductNameSnapshot = product.Name,
            VariantNameSnapshot = variant?.Name ?? string.Empty,
            BarcodeSnapshot = variant?.Barcode ?? product.Barcode,
            HsnCode = string.IsNullOrWhiteSpace(request.HsnCode) ? product.HsnCode : request.HsnCode.Trim(),
            Mrp = request.Mrp,
            CostPriceExcludingTax = request.CostPriceExcludingTax,
            CostPriceIncludingTax = request.CostPriceIncludingTax,
            SellingPrice = request.SellingPrice,
            TaxRate = request.TaxRate,
            TaxAmount = tax,
            DiscountAmount = discount,
            QuantityReceived = request.QuantityReceived,
            FreeQuantity = request.FreeQuantity,
            BatchNumber = request.BatchNumber.Trim(),
            ExpiryDate = request.ExpiryDate?.Date,
            SerialNumbersJson = JsonSerializer.Serialize(request.SerialNumbers.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
            LineTotal = lineTotal
        };
    }

    /// <summary>
    /// Adds received plus free units to the variant when the line has one, otherwise to the
    /// product, and logs a StockIn movement per line.
    /// </summary>
    private async Task ApplyStockInAsync(GoodsReceiptNote grn, CancellationToken cancellationToken)
    {
        foreach (var line in grn.Lines)
        {
            var stockIn = line.QuantityReceived + line.FreeQuantity;
            // Lines with no units at all add neither stock nor a movement.
            if (stockIn <= 0) continue;

            if (line.ProductVariantId.HasValue)
            {
                var variant = await _repository.GetVariantAsync(line.ProductVariantId.Value, cancellationToken);
                // Stock and prices change only for items with TrackStock set, but the movement
                // below is logged for every line with units either way.
                if (variant?.TrackStock == true)
                {
                    variant.StockQuantity += stockIn;
                    // The purchase price becomes the latest tax-inclusive cost; the selling price
                    // is replaced only when the line gives a positive one, so 0 leaves the current
                    // price as is.
                    variant.PurchasePrice = line.CostPriceIncludingTax;
                    variant.SellingPrice = line.SellingPrice > 0 ? line.SellingPrice : variant.SellingPrice;
                }
            }
            else
            {
                var product = await _repository.GetProductAsync(line.ProductId, cancellationToken);
                if (product?.TrackStock == true)
                {
                    product.StockQuantity += stockIn;
                    product.PurchasePrice = line.CostPriceIncludingTax;
                    product.SellingPrice = line.SellingPrice > 0 ? line.SellingPrice : product.SellingPrice;
                }
            }

            await _repository.AddStockMovementAsync(new StockMovement
            {
                ClientTenantId = grn.ClientTenantId,
                OutletId = grn.OutletId,
                ProductId = line.ProductId,
                ProductVariantId = line.ProductVariantId,
                MovementType = StockMovementType.StockIn,
                Quantity = stockIn,
                ReferenceType = ReferenceType.Grn,
                ReferenceId = grn.Id,
                Reason = $"GRN {grn.GrnNumber}",
                CreatedAt = DateTime.UtcNow
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Takes returned units off the variant or product stock and logs a PurchaseReturn movement
    /// carrying the return's Id.
    /// </summary>
    private async Task ApplyReturnStockOutAsync(PurchaseReturnLine line, int purchaseReturnId, int outletId, int? clientTenantId, CancellationToken cancellationToken)
    {
        if (line.ProductVariantId.HasValue)
        {
            var variant = await _repository.GetVariantAsync(line.ProductVariantId.Value, cancellationToken);
            if (variant?.TrackStock == true)
            {
                // Stock that would fall below zero throws; items without TrackStock are not
                // checked or reduced but still get a movement.
                if (variant.StockQuantity < line.QuantityReturned)
                    throw new BusinessRuleException($"{variant.Product?.Name} - {variant.Name} does not have enough stock for return.");
                variant.StockQuantity -= line.QuantityReturned;
            }
        }
        else
        {
            var product = await _repository.GetProductAsync(line.ProductId, cancellationToken);
            if (product?.TrackStock == true)
            {
                if (product.StockQuantity < line.QuantityReturned)
                    throw new BusinessRuleException($"{product.Name} does not have enough stock for return.");
                product.StockQuantity -= line.QuantityReturned;
            }
        }

        await _repository.AddStockMovementAsync(new StockMovement
        {
            ClientTenantId = clientTenantId,
            OutletId = outletId,
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            MovementType = StockMovementType.PurchaseReturn,
            Quantity = line.QuantityReturned,
            ReferenceType = ReferenceType.PurchaseReturn,
            ReferenceId = purchaseReturnId,
            Reason = $"Purchase return {purchaseReturnId}",
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// Subtotal counts paid quantity only, and the grand total is rounded to a whole amount with
    /// halves rounded away from zero. Example: raw 105.42 gives 105 and round-off -0.42; raw 105.50
    /// gives 106 and round-off 0.50.
    /// </summary>
    private static void Recalculate(GoodsReceiptNote grn)
    {
        grn.SubTotal = grn.Lines.Sum(x => x.CostPriceExcludingTax * x.QuantityReceived);
        grn.TaxTotal = grn.Lines.Sum(x => x.TaxAmount);
        grn.DiscountTotal = grn.Lines.Sum(x => x.DiscountAmount);
        var raw = grn.SubTotal + grn.TaxTotal - grn.DiscountTotal + grn.OtherCharges;
        grn.GrandTotal = Math.Round(raw, 0, MidpointRounding.AwayFromZero);
        grn.RoundOff = grn.GrandTotal - raw;
    }

    /// <summary>
    /// Takes the repository's last GRN number, strips the prefix and adds one: GRN-000041 becomes
    /// GRN-000042. A missing, blank or unparsable last number restarts at GRN-000001, and numbers
    /// above 999999 simply print wider.
    /// </summary>
    private async Task<string> NextGrnNumberAsync(CancellationToken cancellationToken)
    {
        var last = await _repository.GetLastGrnNumberAsync(cancellationToken);
        var next = 1;
        if (!string.IsNullOrWhiteSpace(last) && int.TryParse(last.Replace("GRN-", string.Empty), out var current))
            next = current + 1;
        return $"GRN-{next:000000}";
    }

    /// <summary>
    /// Works like NextGrnNumberAsync with the PR- prefix: PR-000007 becomes PR-000008, and no
    /// usable last number gives PR-000001.
    /// </summary>
    private async Task<string> NextPurchaseReturnNumberAsync(CancellationToken cancellationToken)
    {
        var last = await _repository.GetLastPurchaseReturnNumberAsync(cancellationToken);
        var next = 1;
        if (!string.IsNullOrWhiteSpace(last) && int.TryParse(last.Replace("PR-", string.Empty), out var current))
            next = current + 1;
        return $"PR-{next:000000}";
    }

    private static SupplierDto ToSupplierDto(Supplier supplier) => new()
    {
        Id = supplier.Id,
        Name = supplier.Name,
        Phone = supplier.Phone,
        Gstin = supplier.Gstin,
        Address = supplier.Address,
        IsActive = supplier.IsActive
    };

    /// <summary>
    /// Missing outlet or supplier navigation properties map to empty strings; ItemCount adds free
    /// units to received ones.
    /// </summary>
    private static GrnListDto ToListDto(GoodsReceiptNote grn) => new()
    {
        Id = grn.Id,
        GrnNumber = grn.GrnNumber,
        SupplierInvoiceNumber = grn.SupplierInvoiceNumber,
        GrnDate = grn.GrnDate,
        SupplierInvoiceDate = grn.SupplierInvoiceDate,
        OutletId = grn.OutletId,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        SupplierId = grn.SupplierId,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        SupplierGstin = grn.Supplier?.Gstin ?? string.Empty,
        ItemCount = grn.Lines.Sum(x => x.QuantityReceived + x.FreeQuantity),
        GrandTotal = grn.GrandTotal,
        Status = grn.Status
    };

    /// <summary>
    /// Repeats the list fields and adds the header totals and the full line detail, including how
    /// much of each line has been returned.
    /// </summary>
    private static GrnDetailDto ToDetailDto(GoodsReceiptNote grn) => new()
    {
        Id = grn.Id,
        GrnNumber = grn.GrnNumber,
        SupplierInvoiceNumber = grn.SupplierInvoiceNumber,
        GrnDate = grn.GrnDate,
        SupplierInvoiceDate = grn.SupplierInvoiceDate,
        OutletId = grn.OutletId,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        SupplierId = grn.SupplierId,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        SupplierGstin = grn.Supplier?.Gstin ?? string.Empty,
        ItemCount = grn.Lines.Sum(x => x.QuantityReceived + x.FreeQuantity),
        GrandTotal = grn.GrandTotal,
        Status = grn.Status,
        HasPurchaseOrder = grn.HasPurchaseOrder,
        PurchaseOrderNumber = grn.PurchaseOrderNumber,
        GstType = grn.GstType,
        SubTotal = grn.SubTotal,
        TaxTotal = grn.TaxTotal,
        DiscountTotal = grn.DiscountTotal,
        OtherCharges = grn.OtherCharges,
        RoundOff = grn.RoundOff,
        AmountPaid = grn.AmountPaid,
        Notes = grn.Notes,
        Lines = grn.Lines.Select(line => new GrnLineDto
        {
            Id = line.Id,
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            Barcode = line.BarcodeSnapshot,
            HsnCode = line.HsnCode,
            Mrp = line.Mrp,
            CostPriceExcludingTax = line.CostPriceExcludingTax,
            CostPriceIncludingTax = line.CostPriceIncludingTax,
            SellingPrice = line.SellingPrice,
            TaxRate = line.TaxRate,
            TaxAmount = line.TaxAmount,
            DiscountAmount = line.DiscountAmount,
            QuantityReceived = line.QuantityReceived,
            FreeQuantity = line.FreeQuantity,
            BatchNumber = line.BatchNumber,
            ExpiryDate = line.ExpiryDate,
            SerialNumbers = DeserializeSerialNumbers(line.SerialNumbersJson),
            LineTotal = line.LineTotal,
            ReturnedQuantity = grn.PurchaseReturns.SelectMany(x => x.Lines).Where(returnLine => returnLine.GoodsReceiptNoteLineId == line.Id).Sum(returnLine => returnLine.QuantityReturned),
            ReturnableQuantity = line.QuantityReceived + line.FreeQuantity - grn.PurchaseReturns.SelectMany(x => x.Lines).Where(returnLine => returnLine.GoodsReceiptNoteLineId == line.Id).Sum(returnLine => returnLine.QuantityReturned)
        }).ToList()
    };

    /// <summary>
    /// A null value is read as an empty array, the JSON literal null gives an empty list, and
    /// malformed JSON is swallowed into an empty list rather than failing the whole detail view.
    /// </summary>
    private static List<string> DeserializeSerialNumbers(string? json)
    {
        try { return JsonSerializer.Deserialize<List<string>>(json ?? "[]") ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Super admins and users whose role code is OWNER, in any letter case, skip the permission
    /// lookup; everyone else must hold the exact permission code.
    /// </summary>
    private void RequirePermission(string code, string message)
    {
        if (!_currentUser.IsSuperAdmin && !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) && !_currentUser.HasPermission(code))
            throw new UnauthorizedAccessException(message);
    }

    /// <summary>
    /// Used right after a return is created: the GRN number, supplier and outlet names come from
    /// the GRN passed in rather than from the return's own navigation properties.
    /// </summary>
    private static PurchaseReturnDto ToPurchaseReturnDto(PurchaseReturn purchaseReturn, GoodsReceiptNote grn) => new()
    {
        Id = purchaseReturn.Id,
        ReturnNumber = purchaseReturn.ReturnNumber,
        GoodsReceiptNoteId = grn.Id,
        GrnNumber = grn.GrnNumber,
        ReturnDate = purchaseReturn.ReturnDate,
        SupplierName = grn.Supplier?.Name ?? string.Empty,
        OutletName = grn.Outlet?.Name ?? string.Empty,
        Reason = purchaseReturn.Reason,
        Notes = purchaseReturn.Notes,
        ItemCount = purchaseReturn.ItemCount,
        TotalAmount = purchaseReturn.TotalAmount,
        Lines = purchaseReturn.Lines.Select(line => new PurchaseReturnLineDto
        {
            GoodsReceiptNoteLineId = line.GoodsReceiptNoteLineId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            QuantityReturned = line.QuantityReturned,
            UnitCost = line.UnitCost,
            LineTotal = line.LineTotal
        }).ToList()
    };

    /// <summary>
    /// Used for returns loaded from the repository; it reads the GRN, supplier and outlet through
    /// the return's navigation properties and falls back to empty strings when they are not loaded.
    /// </summary>
    private static PurchaseReturnDto ToPurchaseReturnDto(PurchaseReturn purchaseReturn) => new()
    {
        Id = purchaseReturn.Id,
        ReturnNumber = purchaseReturn.ReturnNumber,
        GoodsReceiptNoteId = purchaseReturn.GoodsReceiptNoteId,
        GrnNumber = purchaseReturn.GoodsReceiptNote?.GrnNumber ?? string.Empty,
        ReturnDate = purchaseReturn.ReturnDate,
        SupplierName = purchaseReturn.Supplier?.Name ?? string.Empty,
        OutletName = purchaseReturn.Outlet?.Name ?? string.Empty,
        Reason = purchaseReturn.Reason,
        Notes = purchaseReturn.Notes,
        ItemCount = purchaseReturn.ItemCount,
        TotalAmount = purchaseReturn.TotalAmount,
        Lines = purchaseReturn.Lines.Select(line => new PurchaseReturnLineDto
        {
            GoodsReceiptNoteLineId = line.GoodsReceiptNoteLineId,
            ProductName = line.ProductNameSnapshot,
            VariantName = line.VariantNameSnapshot,
            QuantityReturned = line.QuantityReturned,
            UnitCost = line.UnitCost,
            LineTotal = line.LineTotal
        }).ToList()
    };
}
