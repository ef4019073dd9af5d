using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    // -- Reads the stored currency code; null when none has been saved yet.
    public async Task<string?> GetCurrencyCodeAsync(CancellationToken cancellationToken = default)
    {
        var setting = await dbContext.AppSettings.AsNoTracking().FirstOrDefaultAsync(item => item.Key == CurrencyCodeKey, cancellationToken);
        return setting?.Value;
    }

    public async Task<string> SaveCurrencyCodeAsync(string currencyCode, CancellationToken cancellationToken = default)
    {
        // The code is stored trimmed and upper-cased, so " usd" is saved and returned as "USD".
        var setting = await dbContext.AppSettings.FirstOrDefaultAsync(item => item.Key == CurrencyCodeKey, cancellationToken);
        if (setting is null)
        {
            setting = new AppSetting { Key = CurrencyCodeKey };
            dbContext.AppSettings.Add(setting);
        }

        setting.Value = currencyCode.Trim().ToUpperInvariant();
        await dbContext.SaveChangesAsync(cancellationToken);
        return setting.Value;
    }

    /// <summary>
    /// activeOnly keeps coupons whose active flag is set, whatever their dates. An outlet filter
    /// keeps coupons for that outlet and those with no outlet scope.
    /// </summary>
    public async Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default)
    {
        var query = TenantDiscountCoupons();
        if (activeOnly)
        {
            query = query.Where(coupon => coupon.IsActive);
        }

        // The outlet scope lives partly in a CSV column, so it is checked in memory.
        var coupons = await query.OrderBy(coupon => coupon.Code).ToListAsync(cancellationToken);
        return coupons
            .Where(coupon => !outletId.HasValue || CouponAppliesToOutlet(coupon, outletId.Value))
            .Select(coupon => ToDiscountCouponDto(coupon))
            .ToList();
    }

    public async Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default)
    {
        // Invoices keep the coupon code and name as text, so past bills still show them.
        var coupon = await TenantDiscountCoupons().FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
            ?? throw new BusinessRuleException("Coupon was not found.", null);
        dbContext.DiscountCoupons.Remove(coupon);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Quotes the given code, or with bestOffer every active coupon, and returns the one giving the
    /// largest discount on this bill. Nothing is recorded here.
    /// </summary>
    public async Task<DiscountCouponDto?> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default)
    {
        var code = request.Code.Trim().ToUpperInvariant();
        var query = TenantDiscountCoupons().Where(coupon => coupon.IsActive);
        if (!bestOffer)
        {
            query = query.Where(coupon => coupon.Code == code);
        }

        DiscountCouponDto? best = null;
        foreach (var coupon in await query.ToListAsync(cancellationToken))
        {
            var discount = await QuoteCouponDiscountAsync(coupon, request, cancellationToken);
            if (discount > 0m && (best is null || discount > best.QuotedDiscount))
            {
                best = ToDiscountCouponDto(coupon, discount);
            }
        }

        return best;
    }

    /// <summary>
    /// Counts one use of the coupon with this code that applies at the outlet. A code that no
    /// longer matches a coupon is skipped, so a completed sale is never undone by it.
    /// </summary>
    public async Task MarkCouponRedeemedAsync(string code, int outletId, CancellationToken cancellationToken = default)
    {
        var normalizedCode = code.Trim().ToUpperInvariant();
        var coupons = await TenantDiscountCoupons().Where(coupon => coupon.Code == normalizedCode).ToListAsync(cancellationToken);
        var match = coupons.FirstOrDefault(coupon => CouponAppliesToOutlet(coupon, outletId));
        if (match is null)
        {
            return;
        }

        // The increment runs in SQL, so two sales finishing together both count.
        await dbContext.DiscountCoupons
            .Where(coupon => coupon.Id == match.Id)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(coupon => coupon.RedeemedCount, coupon => coupon.RedeemedCount + 1)
                .SetProperty(coupon => coupon.UpdatedAt, DateTime.UtcNow), cancellationToken);
    }

    /// <summary>
    /// Returns the discount the coupon gives on this bill, or 0 when any rule fails: the
    /// redeemable window and usage limit, outlet scope, minimum bill, product or category on the
    /// bill, active days and hours, the customer it is issued to, first order only and the
    /// per-customer limit. A percent discount is capped by MaximumDiscount and never exceeds the
    /// subtotal.
    /// </summary>
    private async Task<decimal> QuoteCouponDiscountAsync(DiscountCoupon coupon, CouponRedemptionQuoteDto request, CancellationToken cancellationToken)
    {
        if (!ToDiscountCouponDto(coupon).IsCurrentlyRedeemable
            || !CouponAppliesToOutlet(coupon, request.OutletId)
            || request.SubTotal <= 0m
            || request.SubTotal < coupon.MinimumSubtotal
            || (coupon.ProductId.HasValue && !request.ProductIds.Contains(coupon.ProductId.Value))
            || (coupon.CategoryId.HasValue && !request.CategoryIds.Contains(coupon.CategoryId.Value)))
        {
            return 0m;
        }

        // Days and hours follow the server's local clock, as the menu schedules do.
        var now = DateTime.Now;
        if (!IsMenuLiveNow(true, null, null, coupon.ActiveDaysCsv, coupon.ActiveStartTime, coupon.ActiveEndTime, now.Date, now.ToString("ddd", CultureInfo.InvariantCulture), now.TimeOfDay))
        {
            return 0m;
        }

        var phone = request.CustomerPhone.Trim();
        if ((!string.IsNullOrEmpty(coupon.CustomerPhone) && coupon.CustomerPhone != phone)
            || (coupon.CustomerId.HasValue && new string((coupon.Customer?.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray()) != phone))
        {
            return 0m;
        }

        // Customer rules need the mobile number, and a customer's earlier bills are found by it.
        var perCustomerLimit = coupon.MaxRedemptionsPerCustomer ?? (coupon.SingleUsePerCustomer ? 1 : null);
        if (coupon.FirstOrderOnly || perCustomerLimit.HasValue)
        {
            if (string.IsNullOrEmpty(phone))
            {
                return 0m;
            }

            var customerInvoices = TenantInvoices().Where(invoice => !invoice.IsSalesReturn && invoice.Customer != null && invoice.Customer.PhoneNumber == phone);
            if (coupon.FirstOrderOnly && await customerInvoices.AnyAsync(cancellationToken))
            {
                return 0m;
            }

            if (perCustomerLimit.HasValue && await customerInvoices.CountAsync(invoice => invoice.CouponCode == coupon.Code, cancellationToken) >= perCustomerLimit.Value)
            {
                return 0m;
            }
        }

        var discount = coupon.DiscountType.Equals("Percent", StringComparison.OrdinalIgnoreCase)
            ? request.SubTotal * coupon.Value / 100m
            : coupon.Value;
        if (coupon.MaximumDiscount.HasValue)
        {
            discount = Math.Min(discount, coupon.MaximumDiscount.Value);
        }

        return Math.Round(Math.Min(discount, request.SubTotal), 2, MidpointRounding.AwayFromZero);
    }

    private static bool CouponAppliesToOutlet(DiscountCoupon coupon, int outletId)
    {
        // A coupon with no outlet ids applies at every outlet.
        var outletIds = CouponOutletIds(coupon).ToList();
        return outletIds.Count == 0 || outletIds.Contains(outletId);
    }

    public Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Next numbers are shown as they will be after any pending daily, monthly or yearly reset.
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings", CommandType.StoredProcedure, ReadInvoiceSeriesSettings, cancellationToken,
            ("@ClientTenantId", TenantScope));
    }

    /// <summary>
    /// An outlet keeps a single series row: when one exists it is updated whatever Id is sent.
    /// </summary>
    public async Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default)
    {
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings", CommandType.StoredProcedure, ReadInvoiceSeriesSettings, cancellationToken,
            ("@Id", request.Id), ("@OutletId", request.OutletId), ("@InvoicePrefix", request.InvoicePrefix), ("@InvoiceDateToken", request.InvoiceDateToken),
            ("@NextInvoiceNumber", request.NextInvoiceNumber), ("@InvoicePadding", request.InvoicePadding), ("@KotPrefix", request.KotPrefix),
            ("@KotDateToken", request.KotDateToken), ("@NextKotNumber", request.NextKotNumber), ("@KotPadding", request.KotPadding),
            ("@ResetFrequency", request.ResetFrequency), ("@IsActive", request.IsActive), ("@ClientTenantId", TenantScope));
        return rows.First();
    }

    public Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        // The service has already scoped the tenant. A tenant with no rules gets two default rules
        // on its first read.
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetTaxRules", CommandType.StoredProcedure, ReadTaxRule, cancellationToken,
            ("@ClientTenantId", clientTenantId));
    }

    public async Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        // Making a rule the default clears the flag on the tenant's other rules.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_UpsertTaxRule", CommandType.StoredProcedure, ReadTaxRule, cancellationToken,
            ("@Id", request.Id), ("@Name", request.Name), ("@GstType", request.GstType), ("@GstPercent", request.GstPercent),
            ("@CessPercent", request.CessPercent), ("@IsDefault", request.IsDefault), ("@IsActive", request.IsActive), ("@ClientTenantId", TenantScope));
        return rows.First();
    }

    public Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default)
    {
        // The default rule cannot be deleted; an unknown id changes nothing.
        return ExecuteAsync("dbo.usp_OwnerAdmin_DeleteTaxRule", CommandType.StoredProcedure, cancellationToken,
            ("@Id", id), ("@ClientTenantId", TenantScope));
    }

    public async Task<ReceiptTemplateSettingsDto?> GetReceiptTemplateSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Missing settings come back with the procedure's defaults.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_GetReceiptTemplateSettings", CommandType.StoredProcedure, ReadReceiptTemplateSettings, cancellationToken);
        return rows.FirstOrDefault();
    }

    public async Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default)
    {
        // The procedure ends by reading the settings back, so its result is what was stored.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings", CommandType.StoredProcedure, ReadReceiptTemplateSettings, cancellationToken,
            ("@BusinessName", request.BusinessName), ("@AddressLine1", request.AddressLine1), ("@AddressLine2", request.AddressLine2),
            ("@PhoneNumber", request.PhoneNumber), ("@TaxNumberLabel", request.TaxNumberLabel), ("@TaxNumber", request.TaxNumber),
            ("@FooterText", request.FooterText), ("@DefaultPaperProfile", request.DefaultPaperProfile), ("@ShowOutletName", request.ShowOutletName),
            ("@ShowCustomerName", request.ShowCustomerName), ("@ShowServiceMode", request.ShowServiceMode),
            ("@ShowPaymentDetails", request.ShowPaymentDetails), ("@ShowReprintLabel", request.ShowReprintLabel));
        return rows.First();
    }

    public Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default)
    {
        // With an outlet, routes for all outlets (a null OutletId) are listed as well.
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetPrintRoutes", CommandType.StoredProcedure, ReadPrintRoute, cancellationToken,
            ("@ClientTenantId", TenantScope), ("@OutletId", outletId));
    }

    public async Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default)
    {
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_UpsertPrintRoute", CommandType.StoredProcedure, ReadPrintRoute, cancellationToken,
            ("@Id", request.Id), ("@ClientTenantId", TenantScope), ("@OutletId", request.OutletId), ("@RouteName", request.RouteName),
            ("@PrintType", request.PrintType), ("@ServiceMode", request.ServiceMode), ("@StationName", request.StationName),
            ("@CounterName", request.CounterName), ("@CategoryIdsCsv", request.CategoryIdsCsv), ("@DeviceAlias", request.DeviceAlias),
            ("@PrinterName", request.PrinterName), ("@ConnectionType", request.ConnectionType), ("@Address", request.Address),
            ("@Copies", request.Copies), ("@PaperProfile", request.PaperProfile), ("@PrintTemplate", request.PrintTemplate),
            ("@PrintDensity", request.PrintDensity), ("@FontScale", request.FontScale), ("@LineWidthChars", request.LineWidthChars),
            ("@SafeWidthMm", request.SafeWidthMm), ("@IsDefault", request.IsDefault), ("@IsActive", request.IsActive));
        // An Id that no route has returns no row.
        return rows.FirstOrDefault() ?? throw new BusinessRuleException("Print route was not found.", null);
    }

    public Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default)
    {
        // Like the tax rule delete, an unknown id or one from another tenant changes nothing.
        return ExecuteAsync("DELETE FROM dbo.PrintRoutes WHERE Id=@Id AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId);",
            CommandType.Text, cancellationToken, ("@Id", id), ("@ClientTenantId", TenantScope));
    }
}
