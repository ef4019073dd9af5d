/*
 * Manages purchase orders for the current tenant: it lists recent orders, fetches one, builds a
 * draft order from reorder suggestions and cancels drafts. Creation checks the request, then looks
 * up the outlet, the supplier and each product through the GRN repository. It copies product data
 * onto the lines, totals them, adds the order and saves it through the unit of work. Cancelling
 * loads the order, requires Draft status, updates it and saves. Every order returned passes
 * through ToDto, which turns the order and its lines into DTOs.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class PurchaseOrderService : IPurchaseOrderService
{
    private readonly IPurchaseOrderRepository _repository;
    private readonly IGrnRepository _grnRepository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;

    public PurchaseOrderService(
        IPurchaseOrderRepository repository,
        IGrnRepository grnRepository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _grnRepository = grnRepository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<PurchaseOrderDto>> GetRecentAsync(CancellationToken cancellationToken = default)
    {
        // The repository is asked for at most 100 orders.
        var orders = await _repository.GetRecentAsync(100, cancellationToken);
        return orders.Select(ToDto).ToList();
    }

    public async Task<PurchaseOrderDto?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        var order = await _repository.GetByIdAsync(id, cancellationToken);
        // A missing order gives null here, while CancelAsync throws for the same case.
        return order == null ? null : ToDto(order);
    }

    public async Task<PurchaseOrderDto> CreateFromReorderAsync(
        PurchaseOrderCreateFromReorderDto request,
        CancellationToken cancellationToken = default)
    {
        // These checks run before any repository call, so a bad request fails without any lookups.
        if (request.OutletId <= 0) throw new BusinessRuleException("Select outlet before creating purchase order.");
        if (request.SupplierId <= 0) throw new BusinessRuleException("Select a supplier with purchase history before creating purchase order.");
        if (request.Lines.Count == 0) throw new BusinessRuleException("Select at least one reorder item before creating purchase order.");

        var outlet = await _grnRepository.GetOutletAsync(request.OutletId, cancellationToken) ?? throw new BusinessRuleException("Outlet not found.");
        var supplier = await _grnRepository.GetSupplierAsync(request.SupplierId, cancellationToken) ?? throw new BusinessRuleException("Supplier not found.");
        // OrderDate keeps only the date part of this UTC instant, while CreatedAt and UpdatedAt
        // share the full instant.
        var now = DateTime.UtcNow;
        var order = new PurchaseOrder
        {
            ClientTenantId = _currentUser.ClientTenantId,
            OutletId = outlet.Id,
            SupplierId = supplier.Id,
            PurchaseOrderNumber = await NextPurchaseOrderNumberAsync(cancellationToken),
            OrderDate = now.Date,
            Status = "Draft",
            Notes = request.Notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };

        // Lines with a quantity of zero or less are skipped without error. A missing product or
        // variant throws and aborts the whole order, and nothing is stored because
        // SaveChangesAsync has not run yet.
        foreach (var requestLine in request.Lines.Where(line => line.SuggestedQuantity > 0))
        {
            var product = await _grnRepository.GetProductAsync(requestLine.ProductId, cancellationToken)
                ?? throw new BusinessRuleException("One of the selected products was not found.");

            // With no variant id the line uses the product's own values. A variant id that is not
            // among the product's variants throws.
            var variant = requestLine.ProductVariantId.HasValue
                ? product.Variants.FirstOrDefault(item => item.Id == requestLine.ProductVariantId.Value)
                    ?? throw new BusinessRuleException($"Variant not found for {product.Name}.")
                : null;

            // When a variant is selected, its purchase price, barcode, stock and reorder level are
            // used, otherwise the product's. For example, a unit cost of 12.50 with a quantity of
            // 4 gives a LineTotal of 50.00.
            var unitCost = variant?.PurchasePrice ?? product.PurchasePrice;
            var suggestedQuantity = Math.Max(1, requestLine.SuggestedQuantity);
            order.Lines.Add(new PurchaseOrderLine
            {
                ProductId = product.Id,
                ProductVariantId = variant?.Id,
                ProductNameSnapshot = product.Name,
                VariantNameSnapshot = variant?.Name ?? string.Empty,
                BarcodeSnapshot = variant?.Barcode ?? product.Barcode,
                CategoryNameSnapshot = product.Category?.Name ?? string.Empty,
                CurrentStock = variant?.StockQuantity ?? product.StockQuantity,
                ReorderLevel = variant?.ReorderLevel ?? product.ReorderLevel,
                SuggestedQuantity = suggestedQuantity,
                UnitCost = unitCost,
                LineTotal = unitCost * suggestedQuantity
            });
        }

        // This is reached when every request line had a quantity of zero or less.
        if (order.Lines.Count == 0) throw new BusinessRuleException("Purchase order needs at least one valid reorder item.");

        order.SubTotal = order.Lines.Sum(line => line.LineTotal);
        // The estimate equals the subtotal; no tax, freight or discount is added here.
        order.EstimatedTotal = order.SubTotal;
        await _repository.AddAsync(order, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The outlet and supplier already loaded above are attached so that ToDto can fill
        // OutletName and SupplierName.
        order.Outlet = outlet;
        order.Supplier = supplier;
        return ToDto(order);
    }

    public async Task CancelAsync(int id, CancellationToken cancellationToken = default)
    {
        var order = await _repository.GetByIdAsync(id, cancellationToken) ?? throw new BusinessRuleException("Purchase order not found.");
        // The check ignores case, so "draft" also passes. Any other status, including Cancelled,
        // throws, so a second cancel fails.
        if (!string.Equals(order.Status, "Draft", StringComparison.OrdinalIgnoreCase))
            throw new BusinessRuleException("Only draft purchase orders can be cancelled.");

        order.Status = "Cancelled";
        order.UpdatedAt = DateTime.UtcNow;
        _repository.Update(order);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    private async Task<string> NextPurchaseOrderNumberAsync(CancellationToken cancellationToken)
    {
        // For example, a last number of "PO-000041" loses its prefix, parses as 41 and yields
        // "PO-000042". A null, blank or unparsable value restarts at "PO-000001". The format pads
        // to six digits, and numbers above 999999 simply grow wider.
        var lastNumber = await _repository.GetLastPurchaseOrderNumberAsync(cancellationToken);
        var next = 1;
        if (!string.IsNullOrWhiteSpace(lastNumber) && int.TryParse(lastNumber.Replace("PO-", string.Empty), out var parsed))
            next = parsed + 1;

        return $"PO-{next:000000}";
    }

    /// <summary>
    /// DisplayName joins product and variant names, so "Shirt" with "Large" gives "Shirt - Large".
    /// SellingPrice, HsnCode and TaxRate come from the line's navigation properties rather than its
    /// snapshot fields, and they fall back to 0 or empty when those are null.
    /// </summary>
    private static PurchaseOrderDto ToDto(PurchaseOrder order)
    {
        return new PurchaseOrderDto
        {
            Id = order.Id,
            PurchaseOrderNumber = order.PurchaseOrderNumber,
            OrderDate = order.OrderDate,
            OutletId = order.OutletId,
            OutletName = order.Outlet?.Name ?? string.Empty,
            SupplierId = order.SupplierId,
            SupplierName = order.Supplier?.Name ?? string.Empty,
            Status = order.Status,
            ItemCount = order.Lines.Count,
            SuggestedQuantity = order.Lines.Sum(line => line.SuggestedQuantity),
            EstimatedTotal = order.EstimatedTotal,
            Notes = order.Notes,
            Lines = order.Lines.Select(line => new PurchaseOrderLineDto
            {
                ProductId = line.ProductId,
                ProductVariantId = line.ProductVariantId,
                DisplayName = string.IsNullOrWhiteSpace(line.VariantNameSnapshot) ? line.ProductNameSnapshot : $"{line.ProductNameSnapshot} - {line.VariantNameSnapshot}",
                CategoryName = line.CategoryNameSnapshot,
                Barcode = line.BarcodeSnapshot,
                CurrentStock = line.CurrentStock,
                ReorderLevel = line.ReorderLevel,
                SuggestedQuantity = line.SuggestedQuantity,
                UnitCost = line.UnitCost,
                LineTotal = line.LineTotal,
                SellingPrice = line.ProductVariant?.SellingPrice ?? line.Product?.SellingPrice ?? 0,
                HsnCode = line.Product?.HsnCode ?? string.Empty,
                TaxRate = line.Product?.TaxRate ?? 0
            }).ToList()
        };
    }
}
