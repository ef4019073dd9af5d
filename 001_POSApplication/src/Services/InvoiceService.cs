/*
 * Bills sales and returns, collects credit, and builds sales and profit reports for an outlet.
 * CreateAsync runs a fixed pipeline: ValidateOutletAsync checks the outlet, each line is priced by
 * PriceSaleLine or PriceReturnLine, and discounts and coupons set the bill discount. ApplyTax then
 * spreads that discount over the lines, ApplyPaymentsAsync fills payments and status, and
 * NextInvoiceNumberAsync draws the number. Only after that does a transaction save the invoice,
 * run ApplyStockAsync per line, mark the coupon and record the offline operation. The order
 * matters: tax needs the final discount, payments need the grand total, and stock needs the line
 * ids from the first save. The reports share ResolvePeriodAsync for dates and access, and Sign to
 * subtract returns.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Enums;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

/// <summary>
/// Bills sales and returns against the caller's open shift, collects credit payments and reports
/// sales and profit over a period. A sale or return is numbered, priced, taxed, discounted and
/// saved with its lines, payments and stock effects in one transaction.
/// </summary>
public class InvoiceService : IInvoiceService
{
    /// <summary>
    /// Reads and writes invoices, and also supplies outlets, the per-outlet invoice number series
    /// and the returns already made against a sale.
    /// </summary>
    private readonly IInvoiceRepository _repository;
    private readonly IProductRepository _productRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IStockMovementRepository _stockMovementRepository;
    private readonly IRetailInventoryRepository _retailInventoryRepository;
    private readonly ITenantFeatureRepository _tenantFeatureRepository;
    private readonly IShiftRepository _shiftRepository;
    private readonly IOperatingExpenseRepository _operatingExpenseRepository;
    private readonly IOwnerAdminRepository _ownerAdminRepository;
    private readonly IOwnerAdminService _ownerAdminService;
    private readonly IShiftService _shiftService;
    private readonly IOfflineOperationRecorder _offlineOperationRecorder;
    /// <summary>
    /// Tells whether the current call replays an offline operation, and carries that operation's id
    /// and any document number reserved for it; CreateAsync and NextInvoiceNumberAsync read it.
    /// </summary>
    private readonly IOutletReplayContext _replayContext;
    /// <summary>
    /// Supplies the caller's tenant, outlet list, role and permissions, used for tenant choice,
    /// outlet access and retail stock permissions.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// CreateAsync brackets its writes in this unit's transaction; CollectPaymentAsync only saves
    /// through it, without a transaction.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public InvoiceService(
        IInvoiceRepository repository,
        IProductRepository productRepository,
        ICustomerRepository customerRepository,
        IStockMovementRepository stockMovementRepository,
        IRetailInventoryRepository retailInventoryRepository,
        ITenantFeatureRepository tenantFeatureRepository,
        IShiftRepository shiftRepository,
        IOperatingExpenseRepository operatingExpenseRepository,
        IOwnerAdminRepository ownerAdminRepository,
        IOwnerAdminService ownerAdminService,
        IShiftService shiftService,
        IOfflineOperationRecorder offlineOperationRecorder,
        IOutletReplayContext replayContext,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _productRepository = productRepository;
        _customerRepository = customerRepository;
        _stockMovementRepository = stockMovementRepository;
        _retailInventoryRepository = retailInventoryRepository;
        _tenantFeatureRepository = tenantFeatureRepository;
        _shiftRepository = shiftRepository;
        _operatingExpenseRepository = operatingExpenseRepository;
        _ownerAdminRepository = ownerAdminRepository;
        _ownerAdminService = ownerAdminService;
        _shiftService = shiftService;
        _offlineOperationRecorder = offlineOperationRecorder;
        _replayContext = replayContext;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<InvoiceListDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Which invoices come back is up to the repository; this method only maps each one to its
        // list DTO.
        var invoices = await _repository.GetAllAsync(cancellationToken);
        return invoices.Select(x => x.ToListDto()).ToList();
    }

    /// <summary>
    /// The shift is read through the shift service, so a caller who may not see the shift gets
    /// "not found" rather than its invoices.
    /// </summary>
    public async Task<List<InvoiceListDto>> GetByShiftAsync(int shiftId, CancellationToken cancellationToken = default)
    {
        var shift = await _shiftService.GetByIdAsync(shiftId, cancellationToken)
            ?? throw new BusinessRuleException("Shift not found.");
        // A shift that is still open has no close time, so the window runs up to now. The window
        // is queried by outlet and time, then filtered by shift id, because other shifts at the
        // same outlet can fall in the same window.
        var invoices = await _repository.GetByOutletPeriodAsync(shift.OutletId, shift.OpenedAt, shift.ClosedAt ?? DateTime.UtcNow, cancellationToken);
        return invoices.Where(x => x.ShiftSessionId == shift.Id).Select(x => x.ToListDto()).ToList();
    }

    public async Task<InvoiceDetailDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var invoice = await _repository.GetByIdAsync(id, cancellationToken);
        // Returns null when the repository finds no invoice.
        return invoice?.ToDetailDto();
    }

    /// <summary>
    /// Returns subtract from the sale figures, and each payment method is netted the same way the
    /// shift summary nets it.
    /// </summary>
    public async Task<SalesReportDto> GetSalesReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default)
    {
        // ResolvePeriodAsync rejects a reversed range and an outlet the caller may not use, before
        // any invoices are read.
        var (outlet, fromUtc, toUtc) = await ResolvePeriodAsync(request, cancellationToken);
        var invoices = await _repository.GetByOutletPeriodAsync(outlet.Id, fromUtc, toUtc, cancellationToken);
        var shifts = await _shiftRepository.GetForPeriodAsync(outlet.Id, fromUtc, toUtc, cancellationToken);
        // Counts, gross sales and discount come from sales alone; the netted figures below run
        // over all invoices with Sign.
        var sales = invoices.Where(invoice => !invoice.IsSalesReturn).ToList();
        var returns = invoices.Where(invoice => invoice.IsSalesReturn).ToList();

        // Sums one method's payments per invoice, negated for returns. For example, a sale paid
        // 500 in cash and a return refunding 200 in cash give CashSales of 300.
        decimal PaymentTotal(PaymentMethod method)
            => invoices.Sum(invoice => Sign(invoice) * invoice.Payments.Where(payment => payment.Method == method).Sum(payment => payment.Amount));

        // NetSales nets grand totals: a sale of 1180 and a return of 118 give 1062, while
        // ReturnAmount reports the 118 on its own.
        return new SalesReportDto
        {
            OutletId = outlet.Id,
            OutletName = outlet.Name,
            FromDate = fromUtc,
            ToDate = toUtc,
            InvoiceCount = sales.Count,
            ReturnCount = returns.Count,
            GrossSales = sales.Sum(invoice => invoice.SubTotal),
            Discount = sales.Sum(invoice => invoice.Discount),
            Tax = invoices.Sum(invoice => Sign(invoice) * invoice.Tax),
            ReturnAmount = returns.Sum(invoice => invoice.GrandTotal),
            NetSales = invoices.Sum(invoice => Sign(invoice) * invoice.GrandTotal),
            CashSales = PaymentTotal(PaymentMethod.Cash),
            CardSales = PaymentTotal(PaymentMethod.Card),
            UpiSales = PaymentTotal(PaymentMethod.Upi),
            CreditSales = PaymentTotal(PaymentMethod.Credit),
            ShiftCount = shifts.Count,
            CashVariance = shifts.Where(shift => shift.ClosedAt is not null).Sum(shift => shift.CashVariance)
        };
    }

    /// <summary>
    /// Revenue is taken before tax and after discounts. Cost uses the unit cost each line recorded
    /// when it was billed, so later purchase price changes do not move past profit.
    /// </summary>
    public async Task<ProfitLossReportDto> GetProfitLossReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default)
    {
        var (outlet, fromUtc, toUtc) = await ResolvePeriodAsync(request, cancellationToken);
        var invoices = await _repository.GetByOutletPeriodAsync(outlet.Id, fromUtc, toUtc, cancellationToken);
        // The filter asks for at most 5000 expense rows for the outlet and period.
        var expenses = await _operatingExpenseRepository.GetAsync(new OperatingExpenseFilterDto
        {
            FromDate = fromUtc,
            ToDate = toUtc,
            OutletId = outlet.Id,
            Take = 5000
        }, cancellationToken);

        // A sale with subtotal 1000 and discount 100 adds 900; a return with subtotal 200 and
        // discount 20 takes off 180, leaving revenue of 720.
        var revenue = invoices.Sum(invoice => Sign(invoice) * (invoice.SubTotal - invoice.Discount));
        // Cost per line is its recorded unit cost times quantity, and returns subtract their cost
        // back.
        var costOfGoods = invoices.Sum(invoice => Sign(invoice) * invoice.Items.Sum(item => item.UnitCost * item.Quantity));
        // Commission uses the per-line amounts that ApplyTax computed after the bill discount was
        // spread.
        var commission = invoices.Sum(invoice => Sign(invoice) * invoice.Items.Sum(item => item.SalesCommissionAmount));
        var operatingExpenses = expenses.Sum(expense => expense.Amount);
        // Expenses are not signed, so they always reduce net profit; the sales figures above are
        // already net of returns.
        return new ProfitLossReportDto
        {
            OutletId = outlet.Id,
            OutletName = outlet.Name,
            FromDate = fromUtc,
            ToDate = toUtc,
            Revenue = revenue,
            CostOfGoodsSold = costOfGoods,
            GrossProfit = revenue - costOfGoods,
            SalesCommission = commission,
            OperatingExpenses = operatingExpenses,
            NetProfit = revenue - costOfGoods - commission - operatingExpenses
        };
    }

    /// <summary>
    /// Validation, pricing, discount, tax and payments all run before any write. A rule failure
    /// there throws with nothing saved and no number drawn.
    /// </summary>
    public async Task<InvoiceDetailDto> CreateAsync(CreateInvoiceDto request, CancellationToken cancellationToken = default)
    {
        // A replayed offline operation returns the invoice it already created instead of billing
        // twice.
        if (_replayContext.IsReplay && _replayContext.OperationId is { } sourceOperationId)
        {
            var existing = await _repository.GetBySourceOperationIdAsync(sourceOperationId, cancellationToken);
            if (existing != null)
                return existing.ToDetailDto();
        }

        // Lines with zero or negative quantity are skipped here and in the pricing loop, so a
        // request made only of such lines is refused.
        if (!request.Items.Any(item => item.Quantity > 0))
            throw new BusinessRuleException("Add at least one item before billing.");

        var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
        var shift = await _shiftService.RequireUsableOpenShiftAsync(outlet.Id, cancellationToken)
            ?? throw new BusinessRuleException("Open your shift for this outlet before billing.");
        // A super admin bills under the outlet's tenant. Any other caller bills under their own
        // tenant, or under the outlet's tenant when they have none.
        var tenantId = _currentUser.IsSuperAdmin ? outlet.ClientTenantId : _currentUser.ClientTenantId ?? outlet.ClientTenantId;

        Customer? customer = null;
        if (request.CustomerId.HasValue)
        {
            // An id that matches no customer stops the bill rather than billing it without a
            // customer.
            customer = await _customerRepository.GetByIdAsync(request.CustomerId.Value, cancellationToken)
                ?? throw new BusinessRuleException("Selected customer was not found for your client account.");
        }

        Invoice? original = null;
        if (request.IsSalesReturn)
        {
            // The pattern `is not > 0` is true for a null id as well as for zero or a negative
            // one.
            if (request.OriginalInvoiceId is not > 0)
                throw new BusinessRuleException("Select the original invoice for this return.");
            original = await _repository.GetByIdAsync(request.OriginalInvoiceId.Value, cancellationToken);
            // The original must exist, be a sale rather than a return, and belong to the same
            // outlet, so a return of a return is refused.
            if (original is null || original.IsSalesReturn || original.OutletId != outlet.Id)
                throw new BusinessRuleException("Original invoice was not found for this outlet.");
        }

        var assignment = BillAssignmentDto.From(
            request.AssignedTo,
            request.AssignedRole,
            request.AssignedStaffUserId,
            request.AssignedStaffName);
        // A non-blank GSTIN on the request wins over the customer's stored one. The value is
        // trimmed and upper-cased, and is empty when neither is given, which makes the bill B2C
        // below.
        var customerGstin = (string.IsNullOrWhiteSpace(request.CustomerGstin) ? customer?.Gstin : request.CustomerGstin)?.Trim().ToUpperInvariant() ?? string.Empty;
        // The place of supply is trimmed but not upper-cased; the inter-state test below compares
        // it to the outlet's state ignoring case.
        var placeOfSupply = (string.IsNullOrWhiteSpace(request.PlaceOfSupply) ? customer?.PlaceOfSupply : request.PlaceOfSupply)?.Trim() ?? string.Empty;
        // A return with no customer selected inherits the original invoice's customer, and a blank
        // service mode is stored as "Dine In".
        var invoice = new Invoice
        {
            ClientTenantId = tenantId,
            OutletId = outlet.Id,
            CustomerId = customer?.Id ?? original?.CustomerId,
            ShiftSessionId = shift.Id,
            SourceOperationId = _replayContext.OperationId,
            InvoiceDate = DateTime.UtcNow,
            ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "Dine In" : request.ServiceMode.Trim(),
            AssignedTo = assignment.AssignedTo,
            AssignedRole = assignment.AssignedRole,
            AssignedStaffUserId = assignment.AssignedStaffUserId,
            AssignedStaffName = assignment.AssignedStaffName,
            CustomerGstin = customerGstin,
            CustomerLegalName = (string.IsNullOrWhiteSpace(request.CustomerLegalName) ? customer?.LegalName : request.CustomerLegalName)?.Trim() ?? string.Empty,
            PlaceOfSupply = placeOfSupply,
            // A GSTIN makes the bill a B2B one; a place of supply in another state than the
            // outlet's makes the supply inter-state.
            GstDocumentType = customerGstin.Length > 0 ? "B2B" : "B2C",
            GstSupplyType = placeOfSupply.Length > 0 && !string.Equals(placeOfSupply, outlet.State, StringComparison.OrdinalIgnoreCase) ? "Inter-State" : "Intra-State",
            IsSalesReturn = request.IsSalesReturn,
            OriginalInvoiceId = original?.Id,
            OriginalInvoiceNumber = original?.InvoiceNumber
        };

        // The tenant's tax profile only decides whether a missing HSN code blocks billing.
        var taxProfile = await _ownerAdminService.GetClientTaxProfileAsync(tenantId, cancellationToken);
        // Earlier returns are loaded once and used to cap how much of each original line can still
        // be returned; a sale gets an empty list.
        var earlierReturns = original is null ? [] : await _repository.GetReturnsForOriginalInvoiceAsync(original.Id, cancellationToken);
        // Keeps each priced line with its product and serial numbers for ApplyStockAsync, which
        // can only run after the save that assigns line ids.
        var lines = new List<(InvoiceItem Line, Product Product, List<string> SerialNumbers)>();
        foreach (var item in request.Items.Where(item => item.Quantity > 0))
        {
            // Any missing product aborts the whole bill before anything is written.
            var product = await _productRepository.GetByIdAsync(item.ProductId, cancellationToken)
                ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");
            // The variant must belong to the loaded product; an id from another product is
            // refused.
            var variant = item.ProductVariantId.HasValue
                ? product.Variants.FirstOrDefault(variant => variant.Id == item.ProductVariantId.Value)
                    ?? throw new BusinessRuleException($"Variant {item.ProductVariantId} not found for {product.Name}.")
                : null;
            // For a return, the price, tax and cost come from the original line, not from the
            // current product or variant.
            var line = original is null
                ? PriceSaleLine(item, product, variant)
                : PriceReturnLine(item, product, original, earlierReturns);
            // The HSN check applies only when the tenant is both GST registered and requires HSN
            // for GST billing.
            if (taxProfile is { IsGstRegistered: true, RequireHsnForGstBilling: true } && string.IsNullOrWhiteSpace(line.HsnCode))
                throw new BusinessRuleException($"{product.Name} needs an HSN code before it can be billed.");

            invoice.Items.Add(line);
            lines.Add((line, product, item.SerialNumbers));
        }

        // The subtotal is the sum of line totals, which already have line discounts taken off.
        invoice.SubTotal = invoice.Items.Sum(item => item.LineTotal);
        // A negative manual discount on a sale counts as zero. For a return, if the original had
        // subtotal 1000 and discount 100, a return subtotal of 250 takes back 25.
        var billDiscount = original is null
            ? Math.Max(0, request.Discount)
            // A return takes back the same share of the original bill discount as its lines take
            // of the original subtotal.
            : original.SubTotal == 0 ? 0 : Math.Round(original.Discount * invoice.SubTotal / original.SubTotal, 2);
        // Coupons apply only to sales, never to returns.
        if (original is null && !string.IsNullOrWhiteSpace(request.CouponCode))
        {
            // The coupon is quoted on the subtotal after the manual discount, together with the
            // bill's distinct product and category ids.
            var coupon = await _ownerAdminService.QuoteCouponRedemptionAsync(new CouponRedemptionQuoteDto
            {
                Code = request.CouponCode,
                CustomerPhone = request.CustomerPhone ?? customer?.PhoneNumber ?? string.Empty,
                OutletId = outlet.Id,
                SubTotal = invoice.SubTotal - billDiscount,
                ProductIds = lines.Select(line => line.Product.Id).Distinct().ToList(),
                CategoryIds = lines.Select(line => line.Product.CategoryId).Distinct().ToList()
            }, false, cancellationToken);
            if (coupon is null || coupon.QuotedDiscount <= 0)
                throw new BusinessRuleException("This coupon does not apply to the bill.");
            // The coupon discount stacks on top of the manual one.
            billDiscount += coupon.QuotedDiscount;
            invoice.CouponCode = coupon.Code;
            invoice.CouponName = coupon.Name;
        }

        // The discount is capped at the subtotal: subtotal 300, manual 250 plus coupon 100 gives
        // 300, so the pre-tax total never drops below zero.
        invoice.Discount = Math.Min(billDiscount, invoice.SubTotal);
        // ApplyTax reads the final Discount and SubTotal, so it must run after both are set.
        ApplyTax(invoice);
        // Payments are checked against GrandTotal, which is set only by ApplyTax.
        await ApplyPaymentsAsync(invoice, request, customer, cancellationToken);

        // The number is drawn before the transaction, because the series runs its own commands on
        // the connection; a bill that then fails leaves a gap in the series.
        invoice.InvoiceNumber = await NextInvoiceNumberAsync(outlet.Id, tenantId, cancellationToken);
        // From here on, every write belongs to one transaction: the invoice, stock, coupon and
        // offline record.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            await _repository.AddAsync(invoice, cancellationToken);
            // The first save gives the lines their ids, which serial and batch allocation needs.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // Any stock shortfall or denied permission throws here and rolls back the invoice
            // saved just above.
            foreach (var (line, product, serialNumbers) in lines)
                await ApplyStockAsync(invoice, line, product, serialNumbers, cancellationToken);

            // The coupon is marked redeemed only inside the transaction, so a bill that fails does
            // not use it up.
            if (!string.IsNullOrWhiteSpace(invoice.CouponCode))
                await _ownerAdminRepository.MarkCouponRedeemedAsync(invoice.CouponCode, outlet.Id, cancellationToken);

            // The operation is recorded inside the transaction, so a failure to record rolls the
            // invoice back, and a returned id replaces the replay id as the invoice's source.
            var offlineOperationId = await _offlineOperationRecorder.RecordAsync(
                "Invoice",
                invoice.IsSalesReturn ? "Return" : "Create",
                invoice.InvoiceNumber,
                request,
                cancellationToken);
            if (offlineOperationId.HasValue)
                invoice.SourceOperationId = offlineOperationId;

            // The second save writes the stock quantities, stock movements and any updated source
            // operation id.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
        }
        catch
        {
            // Rolls back on any exception, then rethrows it unchanged to the caller.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }

        // The result is mapped from the in-memory invoice, which now has its ids and number.
        return invoice.ToDetailDto();
    }

    /// <summary>
    /// Settles part or all of an invoice's outstanding credit: the credit payment shrinks by the
    /// amount collected and a payment in the chosen method takes its place.
    /// </summary>
    public async Task<InvoiceDetailDto> CollectPaymentAsync(int invoiceId, CollectInvoicePaymentDto request, CancellationToken cancellationToken = default)
    {
        var invoice = await _repository.GetByIdAsync(invoiceId, cancellationToken)
            ?? throw new BusinessRuleException("Invoice not found.");
        // Taking a payment needs a usable open shift, as billing does.
        await _shiftService.RequireUsableOpenShiftAsync(invoice.OutletId, cancellationToken);
        if (invoice.IsSalesReturn)
            throw new BusinessRuleException("Payments cannot be collected on a sales return.");
        // Credit cannot settle credit, so only cash, card or UPI are accepted.
        if (request.Method == PaymentMethod.Credit)
            throw new BusinessRuleException("Choose cash, card or UPI to collect a credit payment.");

        // The amount is rounded to 2 places before it is checked, so the checks see what will be
        // stored.
        var amount = Math.Round(request.Amount, 2);
        // Outstanding is the sum of credit payments on the invoice, which earlier collections have
        // already reduced.
        var outstanding = invoice.Payments.Where(payment => payment.Method == PaymentMethod.Credit).Sum(payment => payment.Amount);
        if (amount <= 0)
            throw new BusinessRuleException("Enter the amount collected.");
        // With 300 outstanding, a collection of 350 is refused.
        if (amount > outstanding)
            throw new BusinessRuleException($"Only {outstanding:0.00} is outstanding on invoice {invoice.InvoiceNumber}.");

        // Reduces the credit payments in order until the amount is used up. With credits of 200
        // and 100, collecting 250 leaves 0 and 50; emptied credit rows remain at zero.
        var remaining = amount;
        foreach (var credit in invoice.Payments.Where(payment => payment.Method == PaymentMethod.Credit && payment.Amount > 0).ToList())
        {
            var settled = Math.Min(credit.Amount, remaining);
            credit.Amount -= settled;
            remaining -= settled;
        }

        // The collected amount becomes a new payment, so the payment total still equals the grand
        // total.
        invoice.Payments.Add(new Payment
        {
            Amount = amount,
            Method = request.Method,
            PaymentDate = DateTime.UtcNow,
            ReferenceNumber = request.ReferenceNumber?.Trim() ?? string.Empty
        });
        // With 50 credit left on a 500 bill, the status becomes PartiallyPaid; clearing all credit
        // makes it Paid.
        invoice.PaymentStatus = StatusFor(invoice);
        _repository.Update(invoice);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return invoice.ToDetailDto();
    }

    /// <summary>
    /// Prices a sale line from the request, variant and product, and captures the unit cost that
    /// the profit report later uses.
    /// </summary>
    private static InvoiceItem PriceSaleLine(InvoiceItemDto item, Product product, ProductVariant? variant)
    {
        // A positive price on the request wins, as menus and held bills may carry their own
        // price; otherwise the variant's, then the product's selling price is charged.
        var unitPrice = item.UnitPrice > 0 ? item.UnitPrice : variant?.SellingPrice ?? product.SellingPrice;
        // The line discount is held between zero and the line's gross: price 100, quantity 3 and
        // discount 500 give discount 300 and line total 0.
        var discount = Math.Clamp(item.Discount, 0, unitPrice * item.Quantity);
        // A blank product GST type becomes "CGST + SGST". The unit cost is the variant's purchase
        // price when it is positive, otherwise the product's.
        return new InvoiceItem
        {
            ProductId = product.Id,
            ProductVariantId = variant?.Id,
            Quantity = item.Quantity,
            UnitPrice = unitPrice,
            Discount = discount,
            LineTotal = unitPrice * item.Quantity - discount,
            HsnCode = product.HsnCode,
            GstType = string.IsNullOrWhiteSpace(product.GstType) ? "CGST + SGST" : product.GstType,
            TaxRate = product.TaxRate,
            UnitCost = variant?.PurchasePrice > 0 ? variant.PurchasePrice : product.PurchasePrice,
            SalesCommissionPercent = product.SalesCommissionPercent
        };
    }

    /// <summary>
    /// A return line repeats the price, tax and cost of the original line, and may not take back
    /// more than was sold less what earlier returns already took back.
    /// </summary>
    private static InvoiceItem PriceReturnLine(InvoiceItemDto item, Product product, Invoice original, List<Invoice> earlierReturns)
    {
        // Matches on product and variant id, where a null variant only matches a null one; if
        // several original lines match, the first is used.
        var sold = original.Items.FirstOrDefault(line => line.ProductId == item.ProductId && line.ProductVariantId == item.ProductVariantId)
            ?? throw new BusinessRuleException($"{product.Name} was not sold on invoice {original.InvoiceNumber}.");
        // Sums the quantities already returned for this product and variant across all earlier
        // returns of the same original.
        var returned = earlierReturns
            .SelectMany(invoice => invoice.Items)
            .Where(line => line.ProductId == sold.ProductId && line.ProductVariantId == sold.ProductVariantId)
            .Sum(line => line.Quantity);
        // If 5 were sold and 2 already returned, a request for 4 is refused with "Only 3".
        if (item.Quantity > sold.Quantity - returned)
            throw new BusinessRuleException($"Only {sold.Quantity - returned} of {product.Name} can still be returned.");

        // The original line discount is prorated by quantity: a discount of 10 on 4 units gives
        // 2.50 for a return of 1.
        var discount = Math.Round(sold.Discount * item.Quantity / sold.Quantity, 2);
        return new InvoiceItem
        {
            ProductId = sold.ProductId,
            ProductVariantId = sold.ProductVariantId,
            Quantity = item.Quantity,
            UnitPrice = sold.UnitPrice,
            Discount = discount,
            LineTotal = sold.UnitPrice * item.Quantity - discount,
            HsnCode = sold.HsnCode,
            GstType = sold.GstType,
            TaxRate = sold.TaxRate,
            UnitCost = sold.UnitCost,
            SalesCommissionPercent = sold.SalesCommissionPercent
        };
    }

    /// <summary>
    /// The bill discount is spread over the lines by their share of the subtotal, so tax and
    /// commission are taken on what the customer actually pays for each line. Each line's tax is
    /// rounded to 2 places and the bill's tax is their sum.
    /// </summary>
    private static void ApplyTax(Invoice invoice)
    {
        // Example: subtotal 1000 and discount 100, with a 600 line at 18% tax and 5% commission,
        // give share 60, taxable 540, tax 97.20 and commission 27.
        foreach (var line in invoice.Items)
        {
            // A zero subtotal gives no share, which avoids dividing by zero.
            var share = invoice.SubTotal == 0 ? 0 : invoice.Discount * line.LineTotal / invoice.SubTotal;
            var taxable = line.LineTotal - share;
            line.TaxAmount = Math.Round(taxable * line.TaxRate / 100m, 2);
            line.CommissionEligibleAmount = Math.Round(taxable, 2);
            line.SalesCommissionAmount = Math.Round(taxable * line.SalesCommissionPercent / 100m, 2);
        }

        // The grand total is built from the rounded line taxes, so it matches the sum of what the
        // lines show.
        invoice.Tax = invoice.Items.Sum(line => line.TaxAmount);
        invoice.GrandTotal = Math.Round(invoice.SubTotal - invoice.Discount + invoice.Tax, 2);
    }

    /// <summary>
    /// A sale's payments must add up to its total; with none given the whole bill is taken in
    /// cash. A return pays its total back in the refund method. Any credit part needs a customer
    /// and stays within the credit policy.
    /// </summary>
    private async Task ApplyPaymentsAsync(Invoice invoice, CreateInvoiceDto request, Customer? customer, CancellationToken cancellationToken)
    {
        // One timestamp is shared by all payments created in this call.
        var now = DateTime.UtcNow;
        if (invoice.IsSalesReturn)
        {
            // When no refund method is given, the refund is made in cash.
            var refundMethod = request.RefundMethod ?? PaymentMethod.Cash;
            invoice.RefundMethod = refundMethod;
            invoice.RefundAmount = invoice.GrandTotal;
            invoice.RefundReferenceNumber = request.RefundReferenceNumber?.Trim();
            invoice.RefundStatus = "Refunded";
            // The refund is stored as a payment in the refund method; the reports then negate it
            // through Sign.
            invoice.Payments.Add(new Payment { Amount = invoice.GrandTotal, Method = refundMethod, PaymentDate = now, ReferenceNumber = invoice.RefundReferenceNumber ?? string.Empty });
            // A return is marked Paid directly, without going through StatusFor.
            invoice.PaymentStatus = PaymentStatus.Paid;
            return;
        }

        // Zero or negative payment amounts are dropped before the total check.
        var payments = request.Payments.Where(payment => payment.Amount > 0).ToList();
        if (payments.Count == 0)
            payments.Add(new PaymentDto { Amount = invoice.GrandTotal, Method = PaymentMethod.Cash });
        // The sum is rounded before comparing: for a total of 1180, cash 1000 plus card 180
        // passes, while 1179.99 fails.
        if (Math.Round(payments.Sum(payment => payment.Amount), 2) != invoice.GrandTotal)
            throw new BusinessRuleException($"Payments must add up to the bill total of {invoice.GrandTotal:0.00}.");

        // Only the credit part of the payments is subject to the customer and policy checks.
        var credit = payments.Where(payment => payment.Method == PaymentMethod.Credit).Sum(payment => payment.Amount);
        if (credit > 0)
        {
            if (customer is null)
                throw new BusinessRuleException("Select a customer before billing on credit.");
            var policy = await _ownerAdminService.GetCreditPolicySettingsAsync(cancellationToken);
            if (policy.RequireCustomerMobile && string.IsNullOrWhiteSpace(customer.PhoneNumber))
                throw new BusinessRuleException("Add the customer's mobile number before billing on credit.");
            // A MaxCreditAmount of zero or less means there is no cap on credit per bill.
            if (policy.MaxCreditAmount > 0 && credit > policy.MaxCreditAmount)
                throw new BusinessRuleException($"Credit on one bill cannot exceed {policy.MaxCreditAmount:0.00}.");
        }

        // Each amount is stored rounded to 2 places, with its reference trimmed.
        foreach (var payment in payments)
        {
            invoice.Payments.Add(new Payment
            {
                Amount = Math.Round(payment.Amount, 2),
                Method = payment.Method,
                PaymentDate = now,
                ReferenceNumber = payment.ReferenceNumber?.Trim() ?? string.Empty
            });
        }

        // StatusFor compares the credit part to the grand total.
        invoice.PaymentStatus = StatusFor(invoice);
    }

    /// <summary>
    /// A sale takes stock out and a return puts it back, for items that track stock, and both
    /// leave a stock movement. Serial and batch items also go through retail allocation, which
    /// needs the tenant's module and the caller's permission.
    /// </summary>
    private async Task ApplyStockAsync(Invoice invoice, InvoiceItem line, Product product, List<string> serialNumbers, CancellationToken cancellationToken)
    {
        // Serial and batch items need both the matching tenant module and a role check before
        // allocation.
        if (product.TrackingMode is "Serial" or "Batch")
        {
            var featureCode = product.TrackingMode == "Serial" ? "SERIAL_IMEI" : "BATCH_EXPIRY";
            if (!await _tenantFeatureRepository.IsEnabledAsync(invoice.ClientTenantId, featureCode, cancellationToken))
                throw new UnauthorizedAccessException($"The {product.TrackingMode.ToLowerInvariant()} inventory module is not enabled for this business.");
            var permission = $"retail.{product.TrackingMode.ToLowerInvariant()}.{(invoice.IsSalesReturn ? "return" : "sell")}";
            // A super admin or the OWNER role skips the check; other roles need a permission such
            // as "retail.serial.sell" or "retail.batch.return".
            if (!_currentUser.IsSuperAdmin && !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) && !_currentUser.HasPermission(permission))
                throw new UnauthorizedAccessException($"Your role cannot bill {product.TrackingMode.ToLowerInvariant()}-tracked stock.");
            // Passes the line id from the first save, and the original invoice id for a return.
            await _retailInventoryRepository.AllocateAsync(
                invoice.ClientTenantId,
                invoice.OutletId,
                line.Id,
                invoice.OriginalInvoiceId,
                line.ProductId,
                line.ProductVariantId,
                product.TrackingMode,
                line.Quantity,
                invoice.IsSalesReturn,
                product.WarrantyMonths,
                serialNumbers,
                cancellationToken);
        }

        // A sale of 3 gives a change of −3, and a return of 3 gives +3.
        var change = invoice.IsSalesReturn ? line.Quantity : -line.Quantity;
        // When the line has a variant, the variant's tracking flag and stock are used in place of
        // the product's.
        var variant = line.ProductVariantId.HasValue ? product.Variants.FirstOrDefault(x => x.Id == line.ProductVariantId) : null;
        if (variant?.TrackStock ?? product.TrackStock)
        {
            var stock = variant?.StockQuantity ?? product.StockQuantity;
            // With stock of 2, a sale of 3 is refused; a return adds stock, so it never fails this
            // test.
            if (stock + change < 0)
                throw new BusinessRuleException($"{product.Name}{(variant is null ? string.Empty : $" - {variant.Name}")} does not have enough stock.");
            // The quantity is changed on the loaded entity, and the later SaveChanges writes it.
            if (variant is null)
                product.StockQuantity += change;
            else
                variant.StockQuantity += change;
        }

        // A movement is recorded for every line, including untracked ones. Its quantity is
        // positive, and the movement type gives the direction.
        await _stockMovementRepository.AddAsync(new StockMovement
        {
            ClientTenantId = invoice.ClientTenantId,
            OutletId = invoice.OutletId,
            ProductId = line.ProductId,
            ProductVariantId = line.ProductVariantId,
            MovementType = invoice.IsSalesReturn ? StockMovementType.StockIn : StockMovementType.SaleOut,
            Quantity = line.Quantity,
            ReferenceType = invoice.IsSalesReturn ? ReferenceType.SalesReturn : ReferenceType.CustomerInvoice,
            ReferenceId = invoice.Id,
            Reason = $"{(invoice.IsSalesReturn ? "Sales return" : "Invoice")} {invoice.InvoiceNumber}",
            CreatedAt = DateTime.UtcNow
        }, cancellationToken);
    }

    /// <summary>
    /// On replay the number issued offline is kept and the outlet's series moved past it;
    /// otherwise the series issues the next number.
    /// </summary>
    private async Task<string> NextInvoiceNumberAsync(int outletId, int? tenantId, CancellationToken cancellationToken)
    {
        // On replay the reserved number is trimmed, registered with the outlet's series, and kept
        // as the invoice number.
        if (_replayContext.IsReplay && !string.IsNullOrWhiteSpace(_replayContext.ReservedDocumentNumber))
        {
            var number = _replayContext.ReservedDocumentNumber.Trim();
            await _repository.RegisterReplayedInvoiceNumberAsync(outletId, tenantId, number, cancellationToken);
            return number;
        }

        // Otherwise the repository issues the outlet's next number for the tenant.
        return await _repository.GetNextInvoiceNumberAsync(outletId, tenantId, cancellationToken);
    }

    private async Task<(Outlet Outlet, DateTime FromUtc, DateTime ToUtc)> ResolvePeriodAsync(SalesReportRequestDto request, CancellationToken cancellationToken)
    {
        // Only the date parts are compared, so a range that starts and ends on the same day is
        // allowed.
        if (request.ToDate.Date < request.FromDate.Date)
            throw new BusinessRuleException("The report end date must be on or after its start date.");
        // The outlet is checked only after the dates are accepted.
        var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
        // Both dates are whole days, and the end date is included up to its last tick.
        return (outlet, request.FromDate.Date, request.ToDate.Date.AddDays(1).AddTicks(-1));
    }

    /// <summary>
    /// The checks run in order: the outlet must exist, then be active, then be open to the caller.
    /// </summary>
    private async Task<Outlet> ValidateOutletAsync(int outletId, CancellationToken cancellationToken)
    {
        var outlet = await _repository.GetOutletAsync(outletId, cancellationToken)
            ?? throw new BusinessRuleException("Selected outlet was not found.");
        if (!outlet.IsActive)
            throw new BusinessRuleException("Selected outlet is inactive.");
        // A caller with a tenant may use any outlet of that tenant; one without a tenant only the
        // outlets in their list.
        var canAccess = _currentUser.IsSuperAdmin
            || (_currentUser.ClientTenantId.HasValue ? outlet.ClientTenantId == _currentUser.ClientTenantId : _currentUser.OutletIds.Contains(outlet.Id));
        // A caller with no tenant and an empty outlet list can reach no outlet unless they are a
        // super admin.
        if (!canAccess)
            throw new BusinessRuleException("Selected outlet does not belong to your client account.");
        return outlet;
    }

    /// <summary>
    /// On a 500 bill, credit of 0 gives Paid, 200 gives PartiallyPaid and 500 gives Unpaid.
    /// </summary>
    private static PaymentStatus StatusFor(Invoice invoice)
    {
        var credit = invoice.Payments.Where(payment => payment.Method == PaymentMethod.Credit).Sum(payment => payment.Amount);
        return credit <= 0 ? PaymentStatus.Paid : credit >= invoice.GrandTotal ? PaymentStatus.Unpaid : PaymentStatus.PartiallyPaid;
    }

    /// <summary>
    /// The reports multiply by this factor so that returns subtract from the period totals.
    /// </summary>
    private static decimal Sign(Invoice invoice) => invoice.IsSalesReturn ? -1m : 1m;
}
