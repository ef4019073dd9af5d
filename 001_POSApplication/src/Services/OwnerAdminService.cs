/*
 * Runs owner-side administration for outlets, tables, menus, coupons, numbering series, tax rules,
 * printing, clients, subscriptions, roles, staff, approvals and login sessions. Most write methods
 * first check the caller through the current-user context, then trim, clamp or canonicalize fields
 * on the request object in place, validate the cleaned values, and pass the same object to the
 * repository. The repository does all storage and returns the result. Many reads go straight to
 * the repository, while tenant and role boundaries are enforced here. Sessions use a random token
 * whose SHA-256 hash is the only form handed to the repository.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using System.Security.Cryptography;
using System.Text;

namespace POS.Application.Services;

/// <summary>
/// Owns Owner-admin masters and settings.
/// </summary>
public class OwnerAdminService : IOwnerAdminService
{
    /// <summary>
    /// Canonical spellings of the accepted paper formats. Lookups ignore case, so "thermal80" is
    /// accepted and NormalizePaperProfile maps it back to "Thermal80".
    /// </summary>
    private static readonly HashSet<string> ReceiptPaperProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thermal58", "Thermal76", "Thermal80", "Thermal112", "Label58", "Kitchen80", "A5", "A4", "A4Landscape", "HalfA4", "Custom210x150"
    };
    /// <summary>
    /// Performs every read and write; this class only guards and normalizes what it receives.
    /// </summary>
    private readonly IOwnerAdminRepository _repository;
    /// <summary>
    /// Supplies permission checks, the super-admin flag, the role code and the tenant id that scope
    /// most methods.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Consulted only by GetPermissionsAsync to hide permissions for features the tenant has turned
    /// off.
    /// </summary>
    private readonly ITenantFeatureRepository _tenantFeatureRepository;

    public OwnerAdminService(IOwnerAdminRepository repository, ICurrentUserContext currentUser, ITenantFeatureRepository tenantFeatureRepository) { _repository = repository; _currentUser = currentUser; _tenantFeatureRepository = tenantFeatureRepository; }

    /// <summary>
    /// Passes straight through with no permission check at this layer.
    /// </summary>
    public Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default)
        => _repository.GetDashboardAsync(cancellationToken);

    public Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default)
    {
        return _repository.GetOutletsAsync(cancellationToken);
    }

    /// <summary>
    /// The order is permission, then tenant scoping, then required fields, so an unauthorized
    /// caller gets the permission message even if the form is incomplete.
    /// </summary>
    public Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.outlets.manage", "You do not have permission to manage outlets.");
        // Super admins must name the target tenant explicitly. Everyone else has the tenant taken
        // from their own login.
        if (_currentUser.IsSuperAdmin)
        {
            if (request.ClientTenantId is null or <= 0)
                throw new BusinessRuleException("Choose a client before saving the outlet.");
        }
        else
        {
            if (_currentUser.ClientTenantId is null or <= 0)
                throw new BusinessRuleException("Your login is not linked to a tenant.");
            // Overwrites whatever tenant the client submitted, so a non-super-admin's outlet is
            // always saved under their own tenant.
            request.ClientTenantId = _currentUser.ClientTenantId;
        }
        // Whitespace-only values count as missing. The fields are not trimmed here, so the
        // repository receives them as sent.
        if (string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Name))
            throw new BusinessRuleException("Outlet code and name are required.");
        if (string.IsNullOrWhiteSpace(request.Country))
            throw new BusinessRuleException("Choose a country for this outlet.");
        if (string.IsNullOrWhiteSpace(request.State))
            throw new BusinessRuleException("Choose a state for this outlet.");
        if (string.IsNullOrWhiteSpace(request.City))
            throw new BusinessRuleException("Choose a city for this outlet.");
        return _repository.SaveOutletAsync(request, cancellationToken);
    }

    public Task<OutletDto> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.outlets.manage", "You do not have permission to regenerate outlet sync codes.");
        // Ids of zero or below are rejected before any repository call.
        if (outletId <= 0)
            throw new BusinessRuleException("Choose an outlet before regenerating the captain sync code.");
        return _repository.RegenerateCaptainSyncCodeAsync(outletId, cancellationToken);
    }

    public Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default)
        => _repository.GetCountriesAsync(cancellationToken);

    /// <summary>
    /// Location lookups cascade from country to state to city, and each level needs the parent
    /// code.
    /// </summary>
    public Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(countryCode)) throw new BusinessRuleException("Country is required.");
        return _repository.GetStatesAsync(countryCode, cancellationToken);
    }

    public Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(stateCode)) throw new BusinessRuleException("State is required.");
        return _repository.GetCitiesAsync(stateCode, cancellationToken);
    }

    /// <summary>
    /// No permission check. The outlet id is passed as given, including zero or negative values.
    /// </summary>
    public Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default) => _repository.GetTablesAsync(outletId, cancellationToken);
    public Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.tables.manage", "You do not have permission to manage tables.");
        // All three checks share one message. A table count of zero or below fails here, as does a
        // blank area.
        if (request.OutletId <= 0 || string.IsNullOrWhiteSpace(request.Section) || request.TableCount <= 0)
            throw new BusinessRuleException("Outlet, area, and table count are required.");
        // The length is measured after trimming, for example " Patio " counts as 5. The untrimmed
        // Section is still what gets forwarded.
        if (request.Section.Trim().Length > 16)
            throw new BusinessRuleException("Area name must be 16 characters or fewer so table codes can be generated.");
        return _repository.SaveTableAsync(request, cancellationToken);
    }
    public Task DeleteTableAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.tables.manage", "You do not have permission to delete tables.");
        if (id <= 0) throw new BusinessRuleException("Table is required.");
        return _repository.DeleteTableAsync(id, cancellationToken);
    }
    public Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default) => _repository.GetMenusAsync(outletId, cancellationToken);
    /// <summary>
    /// Start and end times are optional, so blank values skip the format check. Nothing here
    /// compares the start time with the end time.
    /// </summary>
    public Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to manage menus.");
        if (request.OutletId <= 0 || string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.ServiceMode))
            throw new BusinessRuleException("Outlet, menu name, and service mode are required.");
        if (!string.IsNullOrWhiteSpace(request.ActiveStartTime) && !IsValidMenuTime(request.ActiveStartTime))
            throw new BusinessRuleException("Enter a valid menu start time in HH:mm format.");
        if (!string.IsNullOrWhiteSpace(request.ActiveEndTime) && !IsValidMenuTime(request.ActiveEndTime))
            throw new BusinessRuleException("Enter a valid menu end time in HH:mm format.");
        // Priority must be at least 1. Zero is rejected, not defaulted.
        if (request.Priority <= 0)
            throw new BusinessRuleException("Menu priority must be 1 or greater.");
        return _repository.SaveMenuAsync(request, cancellationToken);
    }
    public Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to delete menus.");
        if (id <= 0) throw new BusinessRuleException("Catalog is required.");
        return _repository.DeleteMenuAsync(id, cancellationToken);
    }

    /// <summary>
    /// Exact hours-and-minutes parse. "09:30" passes, while "9.30" fails on the separator and
    /// "24:00" is outside the hour range.
    /// </summary>
    private static bool IsValidMenuTime(string value)
        => TimeSpan.TryParseExact(value.Trim(), "hh\\:mm", null, out _);

    /// <summary>
    /// Upper-cases the code and keeps only letters, digits, '-' and '_'. For example " summer-10% "
    /// becomes "SUMMER-10", and null becomes an empty string.
    /// </summary>
    private static string NormalizeCouponCode(string? value)
        => new((value ?? string.Empty).Trim().ToUpperInvariant().Where(character => char.IsLetterOrDigit(character) || character == '-' || character == '_').ToArray());

    /// <summary>
    /// Any value other than "percent" in any case, including null or a typo, becomes "Amount".
    /// </summary>
    private static string NormalizeDiscountType(string? value)
        => string.Equals(value?.Trim(), "Percent", StringComparison.OrdinalIgnoreCase) ? "Percent" : "Amount";

    /// <summary>
    /// Keeps digits only, so "(555) 010-12" becomes "55501012". Null gives an empty string.
    /// </summary>
    private static string OnlyDigits(string? value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Keeps recognized day abbreviations in input order, in canonical casing, without repeats.
    /// "mon, TUE,mon,xyz" becomes "Mon,Tue", and null or all-invalid input gives an empty string.
    /// </summary>
    private static string NormalizeDaysCsv(string? value)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        return string.Join(',', (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(day => allowed.Contains(day))
            .Select(day => allowed.First(allowedDay => allowedDay.Equals(day, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike IsValidMenuTime, this throws on a bad value and returns the trimmed text. Blank input
    /// becomes an empty string, which means no time limit is set.
    /// </summary>
    private static string NormalizeOptionalTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        if (!TimeSpan.TryParseExact(value.Trim(), "hh\\:mm", null, out _))
            throw new BusinessRuleException("Enter offer time in HH:mm format.");
        return value.Trim();
    }

    public Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default) => _repository.GetMenuAssignmentsAsync(menuId, cancellationToken);
    /// <summary>
    /// Only the menu id is checked here. The assignment contents go to the repository unvalidated.
    /// </summary>
    public Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("masters.menus.manage", "You do not have permission to assign menu products.");
        if (request.MenuId <= 0)
            throw new BusinessRuleException("Menu is required.");
        return _repository.SaveMenuAssignmentsAsync(request, cancellationToken);
    }

    /// <summary>
    /// The stored code is mapped to full settings. An unrecognized or missing stored code comes
    /// back as INR.
    /// </summary>
    public async Task<CurrencySettingsDto> GetCurrencySettingsAsync(CancellationToken cancellationToken = default)
        => ToCurrencySettings(await _repository.GetCurrencyCodeAsync(cancellationToken));

    public async Task<CurrencySettingsDto> SaveCurrencySettingsAsync(CurrencySettingsUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage currency settings.");
        // The request code goes through the same mapping first, so an unsupported code such as
        // "JPY" is saved as "INR". The repository's returned code is mapped again for the
        // response.
        var settings = ToCurrencySettings(request.CurrencyCode);
        return ToCurrencySettings(await _repository.SaveCurrencyCodeAsync(settings.CurrencyCode, cancellationToken));
    }

    public Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default)
        => _repository.GetCreditPolicySettingsAsync(cancellationToken);

    public Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage credit policy.");
        // A negative credit ceiling is raised to zero, and positive values are kept.
        request.MaxCreditAmount = Math.Max(0, request.MaxCreditAmount);
        return _repository.SaveCreditPolicySettingsAsync(request, cancellationToken);
    }

    public Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default)
        => _repository.GetDiscountCouponsAsync(activeOnly, outletId, cancellationToken);

    /// <summary>
    /// Every field is normalized before any validation, so the checks below see cleaned values.
    /// </summary>
    public Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage discount offers.");
        request.Code = NormalizeCouponCode(request.Code);
        // A blank display name falls back to the normalized code.
        request.Name = string.IsNullOrWhiteSpace(request.Name) ? request.Code : request.Name.Trim();
        request.DiscountType = NormalizeDiscountType(request.DiscountType);
        // Negative values become zero and are rounded to two places, for example 12.3456 becomes
        // 12.35. A negative value therefore ends up rejected by the value check below.
        request.Value = Math.Round(Math.Max(0, request.Value), 2);
        request.MaximumDiscount = request.MaximumDiscount is null ? null : Math.Round(Math.Max(0, request.MaximumDiscount.Value), 2);
        request.MinimumSubtotal = Math.Round(Math.Max(0, request.MinimumSubtotal), 2);
        // Limits below 1 are raised to 1, and a null limit stays null.
        request.MaxRedemptions = request.MaxRedemptions is null ? null : Math.Max(1, request.MaxRedemptions.Value);
        request.MaxRedemptionsPerCustomer = request.MaxRedemptionsPerCustomer is null ? null : Math.Max(1, request.MaxRedemptionsPerCustomer.Value);
        // The single-use flag fills in a per-customer limit of 1 only when none was given. An
        // explicit limit such as 3 is kept even with the flag set.
        if (request.SingleUsePerCustomer && request.MaxRedemptionsPerCustomer is null)
            request.MaxRedemptionsPerCustomer = 1;
        request.CustomerPhone = OnlyDigits(request.CustomerPhone);
        request.ActiveDaysCsv = NormalizeDaysCsv(request.ActiveDaysCsv);
        // Offer times throw on a bad format instead of being dropped, unlike the day list, which
        // silently discards unknown entries.
        request.ActiveStartTime = NormalizeOptionalTime(request.ActiveStartTime);
        request.ActiveEndTime = NormalizeOptionalTime(request.ActiveEndTime);
        request.ApprovalThresholdAmount = request.ApprovalThresholdAmount is null ? null : Math.Round(Math.Max(0, request.ApprovalThresholdAmount.Value), 2);
        // The percent threshold is clamped to 0–100, so 150 becomes 100. The amount threshold only
        // has its floor at zero.
        request.ApprovalThresholdPercent = request.ApprovalThresholdPercent is null ? null : Math.Clamp(request.ApprovalThresholdPercent.Value, 0, 100);

        // A code made only of stripped characters, such as "%%%", normalizes to an empty string
        // and fails here.
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new BusinessRuleException("Coupon code is required.");
        if (request.Value <= 0)
            throw new BusinessRuleException("Coupon discount value must be greater than zero.");
        // An exact comparison works because NormalizeDiscountType only ever returns "Percent" or
        // "Amount".
        if (request.DiscountType == "Percent" && request.Value > 100)
            throw new BusinessRuleException("Percent coupon cannot be more than 100%.");
        // Expiry equal to the start is allowed. Only an expiry strictly earlier than the start is
        // rejected.
        if (request.ExpiresAt.HasValue && request.ExpiresAt.Value < request.StartsAt)
            throw new BusinessRuleException("Coupon expiry must be after the start date.");

        return _repository.SaveDiscountCouponAsync(request, cancellationToken);
    }

    public Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to delete discount offers.");
        if (id <= 0)
            throw new BusinessRuleException("Coupon is required.");
        return _repository.DeleteDiscountCouponAsync(id, cancellationToken);
    }

    /// <summary>
    /// The code and phone are normalized the same way as when coupons are saved. With bestOffer
    /// set, a blank code is allowed and the flag is passed to the repository.
    /// </summary>
    public async Task<DiscountCouponDto> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "pos.coupon.redeem" }, "You do not have permission to redeem customer coupons.");
        request.Code = NormalizeCouponCode(request.Code);
        request.CustomerPhone = OnlyDigits(request.CustomerPhone);
        // A negative subtotal becomes zero before rounding to two places.
        request.SubTotal = Math.Round(Math.Max(0, request.SubTotal), 2);
        if (!bestOffer && string.IsNullOrWhiteSpace(request.Code))
            throw new BusinessRuleException("Coupon code is required.");
        // The outlet check applies in both modes, including best-offer quotes.
        if (request.OutletId <= 0)
            throw new BusinessRuleException("Outlet is required for coupon redemption.");

        return await _repository.QuoteCouponRedemptionAsync(request, bestOffer, cancellationToken);
    }

    public Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Viewing needs the same access as editing: super admin, the OWNER role, or the finance
        // series permission.
        EnsureFinanceSeriesAccess("You do not have permission to view invoice and KOT series settings.");
        return _repository.GetInvoiceSeriesSettingsAsync(cancellationToken);
    }

    public Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureFinanceSeriesAccess("Only Super Admin, Owner Admin, or a finance series manager can configure invoice and KOT numbering.");
        if (request.OutletId <= 0)
            throw new BusinessRuleException("Select an outlet for this invoice series.");

        // Prefixes are cleaned before the padding checks. A blank or all-symbol prefix becomes
        // "INV" or "KOT".
        request.InvoicePrefix = CleanPrefix(request.InvoicePrefix, "INV");
        request.KotPrefix = CleanPrefix(request.KotPrefix, "KOT");
        request.InvoiceDateToken = NormalizeSeriesDateToken(request.InvoiceDateToken);
        request.KotDateToken = NormalizeSeriesDateToken(request.KotDateToken);
        // A next number of zero or below becomes 1. Padding is clamped to 1–18, so 0 becomes 1 and
        // 25 becomes 18.
        request.NextInvoiceNumber = Math.Max(1, request.NextInvoiceNumber);
        request.NextKotNumber = Math.Max(1, request.NextKotNumber);
        request.InvoicePadding = Math.Clamp(request.InvoicePadding, 1, 18);
        request.KotPadding = Math.Clamp(request.KotPadding, 1, 18);
        request.ResetFrequency = NormalizeResetFrequency(request.ResetFrequency);

        // A number with more digits than the padding allows is rejected. For example, next number
        // 12345 with padding 4 has 5 digits, which exceeds 4.
        if (ExceedsConfiguredPadding(request.NextInvoiceNumber, request.InvoicePadding))
            throw new BusinessRuleException($"Next invoice number {request.NextInvoiceNumber} exceeds the configured invoice padding of {request.InvoicePadding}. Increase invoice padding or reset the next invoice number before saving.");
        if (ExceedsConfiguredPadding(request.NextKotNumber, request.KotPadding))
            throw new BusinessRuleException($"Next KOT number {request.NextKotNumber} exceeds the configured KOT padding of {request.KotPadding}. Increase KOT padding or reset the next KOT number before saving.");

        return _repository.SaveInvoiceSeriesSettingsAsync(request, cancellationToken);
    }

    /// <summary>
    /// The view list includes "grn.receive", so goods-receiving users can read rules they cannot
    /// save or delete.
    /// </summary>
    public Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage", "gst.hsn.manage", "grn.receive" }, "You do not have permission to view GST tax rules.");
        // Only super admins may choose the tenant, including null. Everyone else is scoped to
        // their own tenant whatever argument they pass.
        var scopedClientTenantId = _currentUser.IsSuperAdmin ? clientTenantId : _currentUser.ClientTenantId;
        return _repository.GetTaxRulesAsync(scopedClientTenantId, cancellationToken);
    }

    public Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to manage GST tax rules.");
        if (string.IsNullOrWhiteSpace(request.Name)) throw new BusinessRuleException("Tax rule name is required.");
        request.Name = request.Name.Trim();
        // The GST type maps to a canonical label, and unknown values become "CGST + SGST". Both
        // percentages are clamped to 0–100.
        request.GstType = NormalizeGstType(request.GstType);
        request.GstPercent = Math.Clamp(request.GstPercent, 0, 100);
        request.CessPercent = Math.Clamp(request.CessPercent, 0, 100);
        return _repository.SaveTaxRuleAsync(request, cancellationToken);
    }

    public Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "gst.config.manage", "finance.tax_rules.manage" }, "You do not have permission to delete GST tax rules.");
        if (id <= 0) throw new BusinessRuleException("Tax rule is required.");
        return _repository.DeleteTaxRuleAsync(id, cancellationToken);
    }
    public Task<ReceiptTemplateSettingsDto> GetReceiptTemplateSettingsAsync(CancellationToken cancellationToken = default)
        => _repository.GetReceiptTemplateSettingsAsync(cancellationToken);

    /// <summary>
    /// Blank name, tax label and footer get fixed defaults. Address, phone and tax number are
    /// trimmed, with null becoming an empty string. An unknown paper profile throws.
    /// </summary>
    public Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default)
    {
        EnsurePermission("configuration.manage", "You do not have permission to manage receipt settings.");
        request.BusinessName = string.IsNullOrWhiteSpace(request.BusinessName) ? "GaldaNo" : request.BusinessName.Trim();
        request.AddressLine1 = request.AddressLine1?.Trim() ?? string.Empty;
        request.AddressLine2 = request.AddressLine2?.Trim() ?? string.Empty;
        request.PhoneNumber = request.PhoneNumber?.Trim() ?? string.Empty;
        request.TaxNumberLabel = string.IsNullOrWhiteSpace(request.TaxNumberLabel) ? "GSTIN" : request.TaxNumberLabel.Trim();
        request.TaxNumber = request.TaxNumber?.Trim() ?? string.Empty;
        request.FooterText = string.IsNullOrWhiteSpace(request.FooterText) ? "Thank you, visit again." : request.FooterText.Trim();
        request.DefaultPaperProfile = NormalizePaperProfile(request.DefaultPaperProfile);
        return _repository.SaveReceiptTemplateSettingsAsync(request, cancellationToken);
    }

    public Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default)
        => _repository.GetPrintRoutesAsync(outletId, cancellationToken);

    /// <summary>
    /// Picks one active route for the print type, matched ignoring case and surrounding spaces.
    /// Returns null when no active route matches.
    /// </summary>
    public async Task<PrintRouteDto?> ResolvePrintRouteAsync(int? outletId, string printType, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(printType))
            throw new BusinessRuleException("Print type is required.");

        var normalizedPrintType = printType.Trim();
        // The candidate list comes from the same repository call used by GetPrintRoutesAsync for
        // that outlet.
        var routes = await _repository.GetPrintRoutesAsync(outletId, cancellationToken);

        // Ranking runs in this order: an exact outlet match, then any outlet-bound route before a
        // global one, then the default flag, then name. Example: for outlet 5, route X (outlet 5,
        // not default) beats route Y (no outlet, default). With no outlet given, the first key
        // ties for all routes.
        return routes
            .Where(route => route.IsActive && route.PrintType.Equals(normalizedPrintType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(route => outletId.HasValue && route.OutletId == outletId.Value)
            .ThenBy(route => route.OutletId.HasValue ? 0 : 1)
            .ThenByDescending(route => route.IsDefault)
            .ThenBy(route => route.RouteName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Either the printing permission or general configuration permission is enough.
    /// </summary>
    public Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "printing.manage", "configuration.manage" }, "You do not have permission to manage print routes.");
        if (string.IsNullOrWhiteSpace(request.RouteName) || string.IsNullOrWhiteSpace(request.PrintType) || string.IsNullOrWhiteSpace(request.PrinterName))
            throw new BusinessRuleException("Route name, print type, and printer name are required.");
        // Copies are clamped to 1–10, so 0 becomes 1 and 25 becomes 10.
        request.Copies = Math.Clamp(request.Copies, 1, 10);
        request.RouteName = request.RouteName.Trim();
        request.PrintType = request.PrintType.Trim();
        request.ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "All" : request.ServiceMode.Trim();
        request.StationName = request.StationName?.Trim() ?? string.Empty;
        request.CounterName = request.CounterName?.Trim() ?? string.Empty;
        request.CategoryIdsCsv = NormalizeIdCsv(request.CategoryIdsCsv);
        request.DeviceAlias = request.DeviceAlias?.Trim() ?? string.Empty;
        request.PrinterName = request.PrinterName.Trim();
        // A blank connection type defaults to "Browser", and a blank service mode to "All".
        request.ConnectionType = string.IsNullOrWhiteSpace(request.ConnectionType) ? "Browser" : request.ConnectionType.Trim();
        request.Address = request.Address?.Trim() ?? string.Empty;
        request.PaperProfile = NormalizePaperProfile(request.PaperProfile);
        request.PrintTemplate = NormalizePrintTemplate(request.PrintTemplate);
        // Zero or negative settings take their defaults (density 3, font scale 100, line width 32)
        // before clamping. For example, font scale 200 becomes 130 and line width 10 becomes 24.
        request.PrintDensity = Math.Clamp(request.PrintDensity <= 0 ? 3 : request.PrintDensity, 1, 5);
        request.FontScale = Math.Clamp(request.FontScale <= 0 ? 100 : request.FontScale, 85, 130);
        request.LineWidthChars = Math.Clamp(request.LineWidthChars <= 0 ? 32 : request.LineWidthChars, 24, 48);
        // A safe width of zero is allowed, and values above 120 are capped.
        request.SafeWidthMm = Math.Clamp(request.SafeWidthMm, 0, 120);
        return _repository.SavePrintRouteAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns one of four canonical names. Blank or unknown values become "Standard".
    /// </summary>
    private static string NormalizePrintTemplate(string? printTemplate)
    {
        var value = string.IsNullOrWhiteSpace(printTemplate) ? "Standard" : printTemplate.Trim();
        if (value.Equals("Compact", StringComparison.OrdinalIgnoreCase)) return "Compact";
        if (value.Equals("Bold", StringComparison.OrdinalIgnoreCase)) return "Bold";
        if (value.Equals("Kitchen Bold", StringComparison.OrdinalIgnoreCase)) return "Kitchen Bold";
        return "Standard";
    }

    /// <summary>
    /// Keeps positive integer ids once each, in first-seen order. "3, x,3,-2,7" becomes "3,7", and
    /// an empty or fully invalid list becomes an empty string.
    /// </summary>
    private static string NormalizeIdCsv(string? value)
        => string.Join(',', (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => int.TryParse(part, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct());

    public Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "printing.manage", "configuration.manage" }, "You do not have permission to delete print routes.");
        if (id <= 0) throw new BusinessRuleException("Print route is required.");
        return _repository.DeletePrintRouteAsync(id, cancellationToken);
    }

    /// <summary>
    /// Blank input defaults to "Thermal80". A non-blank unknown value throws instead of falling
    /// back.
    /// </summary>
    private static string NormalizePaperProfile(string? paperProfile)
    {
        if (string.IsNullOrWhiteSpace(paperProfile))
            return "Thermal80";

        var normalized = paperProfile.Trim();
        if (!ReceiptPaperProfiles.Contains(normalized))
            throw new BusinessRuleException("Choose a valid receipt paper format.");

        // Returns the set's own spelling so stored values keep the canonical case.
        return ReceiptPaperProfiles.First(profile => profile.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    public Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default)
        => _repository.GetClientsAsync(cancellationToken);

    public Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default)
        => _repository.GetPlatformFleetAsync(cancellationToken);

    public Task<ClientTaxProfileDto> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
        => _repository.GetClientTaxProfileAsync(clientTenantId, cancellationToken);

    /// <summary>
    /// The GST permission is required only when the request touches GST data. Other client fields
    /// carry no permission check here.
    /// </summary>
    public Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default)
    {
        if (request.IsGstRegistered || !string.IsNullOrWhiteSpace(request.Gstin)) EnsurePermission("gst.config.manage", "You do not have permission to update client GST registration.");
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new BusinessRuleException("Enter a client code.");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new BusinessRuleException("Enter the client or brand name.");
        if (string.IsNullOrWhiteSpace(request.Country))
            throw new BusinessRuleException("Choose a country for this client.");
        if (string.IsNullOrWhiteSpace(request.State))
            throw new BusinessRuleException("Choose a state for this client.");
        if (string.IsNullOrWhiteSpace(request.City))
            throw new BusinessRuleException("Choose a city for this client.");
        if (string.IsNullOrWhiteSpace(request.OwnerUserName))
            throw new BusinessRuleException("Enter the Owner Admin login username.");
        if (string.IsNullOrWhiteSpace(request.OwnerDisplayName))
            throw new BusinessRuleException("Enter the Owner Admin display name.");
        // Id 0 marks a new client, and only then is a password mandatory. Existing clients may
        // leave it blank.
        if (request.Id == 0 && string.IsNullOrWhiteSpace(request.OwnerPassword))
            throw new BusinessRuleException("Set an initial password for the Owner Admin.");
        // Length is counted after trimming, so "  abc1234  " has 7 characters and fails.
        if (!string.IsNullOrWhiteSpace(request.OwnerPassword) && request.OwnerPassword.Trim().Length < 8)
            throw new BusinessRuleException("Owner Admin password must be at least 8 characters.");
        // A blank legal name falls back to the trimmed brand name. The GSTIN is upper-cased before
        // its length check.
        request.LegalName = string.IsNullOrWhiteSpace(request.LegalName) ? request.Name.Trim() : request.LegalName.Trim();
        request.Gstin = request.Gstin?.Trim().ToUpperInvariant() ?? string.Empty;
        request.BusinessProfileCode = NormalizeBusinessProfile(request.BusinessProfileCode);
        if (request.IsGstRegistered)
        {
            // A registered client may still have an empty GSTIN. Only a non-empty value must be
            // exactly 15 characters.
            if (!string.IsNullOrWhiteSpace(request.Gstin) && request.Gstin.Length != 15)
                throw new BusinessRuleException("GSTIN must be 15 characters.");
        }
        else
        {
            // An unregistered client always has its GSTIN cleared and the HSN requirement switched
            // off, whatever was submitted.
            request.Gstin = string.Empty;
            request.RequireHsnForGstBilling = false;
        }
        return _repository.SaveClientAsync(request, cancellationToken);
    }

    public Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default)
        => _repository.GetSubscriptionPlansAsync(cancellationToken);

    public Task<TenantSubscriptionDto> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        // A non-super-admin passing another tenant's id is refused. A null id is passed on to the
        // repository unchanged.
        if (!_currentUser.IsSuperAdmin && clientTenantId is not null && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription.");
        return _repository.GetSubscriptionAsync(clientTenantId, cancellationToken);
    }

    public Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin && clientTenantId is not null && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription history.");
        return _repository.GetSubscriptionEventsAsync(clientTenantId, cancellationToken);
    }

    public Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin && clientTenantId is not null && clientTenantId != _currentUser.ClientTenantId)
            throw new UnauthorizedAccessException("You can view only your own tenant subscription alerts.");
        return _repository.GetSubscriptionAlertsAsync(clientTenantId, cancellationToken);
    }

    /// <summary>
    /// No permission or tenant check at this layer; the alert id goes straight to the repository.
    /// </summary>
    public Task MarkSubscriptionAlertReadAsync(long alertId, CancellationToken cancellationToken = default)
        => _repository.MarkSubscriptionAlertReadAsync(alertId, cancellationToken);

    /// <summary>
    /// Only super admins may change subscriptions. Each field is canonicalized before the
    /// cross-field checks below.
    /// </summary>
    public Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request, CancellationToken cancellationToken = default)
    {
        if (!_currentUser.IsSuperAdmin)
            throw new UnauthorizedAccessException("Only Super Admin can change a tenant subscription.");
        if (request.ClientTenantId <= 0)
            throw new BusinessRuleException("Choose a client before updating its subscription.");
        request.PlanCode = request.PlanCode.Trim().ToUpperInvariant();
        // Status is matched case-insensitively against the known list and replaced by its
        // canonical spelling. A missing or unknown status throws.
        request.Status = SubscriptionStatuses.All.FirstOrDefault(status =>
            status.Equals(request.Status?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new BusinessRuleException("Choose a valid subscription status.");
        // Billing cycle matching is case-sensitive after trimming, so "monthly" is rejected.
        request.BillingCycle = request.BillingCycle?.Trim() switch
        {
            "Monthly" => "Monthly",
            "Quarterly" => "Quarterly",
            "Annual" => "Annual",
            "Custom" => "Custom",
            "Trial" => "Trial",
            _ => throw new BusinessRuleException("Choose Trial, Monthly, Quarterly, Annual, or Custom billing.")
        };
        // Currency defaults to INR. Only the length is checked, so any three characters pass.
        request.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "INR" : request.Currency.Trim().ToUpperInvariant();
        if (request.Currency.Length != 3)
            throw new BusinessRuleException("Currency must be a three-letter ISO code.");
        // The range is checked only when both ends are set, and an end equal to the start is
        // rejected.
        if (request.EndsAt is not null && request.StartsAt is not null && request.EndsAt <= request.StartsAt)
            throw new BusinessRuleException("Subscription end must be after its start.");
        // This relies on Status already being canonical, since the pattern compares exact strings.
        if (request.Status is "GracePeriod" or "PastDue" && request.GraceEndsAt is null)
            throw new BusinessRuleException("Set the grace deadline for a past-due or grace-period subscription.");
        if ((request.Status is "Suspended" or "Cancelled") && string.IsNullOrWhiteSpace(request.Reason))
            throw new BusinessRuleException("Enter an audit reason for suspension or cancellation.");
        return _repository.ChangeSubscriptionAsync(request, cancellationToken);
    }

    /// <summary>
    /// Upper-cases the code and keeps it only if it is in the known list. Anything else, including
    /// blank, becomes "GENERAL_RETAIL".
    /// </summary>
    private static string NormalizeBusinessProfile(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        return normalized is "GENERAL_RETAIL" or "GARMENTS" or "MOBILE_ELECTRONICS" or "STATIONERY" or "RESTAURANT_CAFE" or "BAKERY" or "CUSTOM"
            ? normalized : "GENERAL_RETAIL";
    }

    /// <summary>
    /// Super admins get the full list. Other users see permissions hidden for tenant features that
    /// are off, and each of the three flags is read once per call.
    /// </summary>
    public async Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default)
    {
        EnsureRoleAdministration();
        var permissions = await _repository.GetPermissionsAsync(cancellationToken);
        if (_currentUser.IsSuperAdmin) return permissions;
        var serial = await _tenantFeatureRepository.IsEnabledAsync(_currentUser.ClientTenantId, "SERIAL_IMEI", cancellationToken);
        var batch = await _tenantFeatureRepository.IsEnabledAsync(_currentUser.ClientTenantId, "BATCH_EXPIRY", cancellationToken);
        var variants = await _tenantFeatureRepository.IsEnabledAsync(_currentUser.ClientTenantId, "PRODUCT_VARIANTS", cancellationToken);
        // Traceability viewing appears if either serial or batch tracking is on. The other listed
        // codes follow one flag each, and codes not listed are always kept.
        return permissions.Where(permission => permission.Code switch
        {
            "retail.traceability.view" => serial || batch,
            "retail.serial.receive" or "retail.serial.sell" or "retail.serial.return" or "retail.warranty.view" => serial,
            "retail.expiry.view" or "retail.batch.receive" or "retail.batch.sell" or "retail.batch.return" => batch,
            "retail.variants.manage" => variants,
            _ => true
        }).ToList();
    }

    public Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        EnsureRoleAdministration();
        return _repository.GetRolesAsync(cancellationToken);
    }

    public Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureRoleAdministration();
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Code))
            throw new BusinessRuleException("Role name and code are required.");
        // Users below owner level may grant only permissions they hold themselves, never the "*"
        // wildcard or any "users." permission. The first offending code is named in the error, and
        // an empty permission list passes.
        if (!IsOwnerAdministrator())
        {
            var restrictedPermission = request.PermissionCodes.FirstOrDefault(code =>
                code == "*" ||
                code.StartsWith("users.", StringComparison.OrdinalIgnoreCase) ||
                !_currentUser.HasPermission(code));
            if (restrictedPermission is not null)
                throw new UnauthorizedAccessException($"You cannot assign the {restrictedPermission} permission.");
        }
        return _repository.SaveRoleAsync(request, cancellationToken);
    }

    public Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default)
        => _repository.GetStaffUsersAsync(cancellationToken);

    public Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "users.staff.manage", "users.manage" }, "You do not have permission to manage staff users.");
        if (string.IsNullOrWhiteSpace(request.FullName))
            throw new BusinessRuleException("Enter the staff member's full name.");
        // The username is normalized before the blank check, so input like "@@@" is reported as
        // missing.
        request.UserName = NormalizeStaffUserName(request.UserName);
        if (string.IsNullOrWhiteSpace(request.UserName))
            throw new BusinessRuleException("Enter a login username for this staff member.");
        if (request.RoleId <= 0)
            throw new BusinessRuleException("Choose a role for this staff member.");
        if (request.OutletIds.Count == 0)
            throw new BusinessRuleException("Select at least one outlet this staff member can access.");
        // The digit check runs on the untrimmed PIN, so a PIN with surrounding spaces fails as
        // non-numeric before the length check.
        if (!string.IsNullOrWhiteSpace(request.Pin) && !request.Pin.All(char.IsDigit))
            throw new BusinessRuleException("PIN must contain numbers only.");
        // The trimmed PIN must be 4 to 8 digits, for example "123" fails and "123456" passes.
        if (!string.IsNullOrWhiteSpace(request.Pin) && (request.Pin.Trim().Length < 4 || request.Pin.Trim().Length > 8))
            throw new BusinessRuleException("PIN must be between 4 and 8 digits.");
        // New users (Id 0) need a PIN or a password. Existing users may leave both blank.
        if (request.Id == 0 && string.IsNullOrWhiteSpace(request.Pin) && string.IsNullOrWhiteSpace(request.Password))
            throw new BusinessRuleException("Set a password or numeric PIN for new staff users.");
        return _repository.SaveStaffUserAsync(request, cancellationToken);
    }

    /// <summary>
    /// Counts super admins as owners, unlike IsOwnerAdmin further down, which looks only at the
    /// role code.
    /// </summary>
    private bool IsOwnerAdministrator()
        => _currentUser.IsSuperAdmin || string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Owners, super admins, or holders of either role-management permission pass. Failure raises
    /// an authorization exception, not a business-rule one.
    /// </summary>
    private void EnsureRoleAdministration()
    {
        if (!IsOwnerAdministrator() && !_currentUser.HasPermission("users.roles.manage") && !_currentUser.HasPermission("users.manage"))
            throw new UnauthorizedAccessException("You do not have permission to manage roles and permissions.");
    }

    /// <summary>
    /// Lower-cases the name, keeps letters, digits, '-', '.' and '_', and cuts it to 80 characters.
    /// " John.Doe@X " becomes "john.dox".
    /// </summary>
    private static string NormalizeStaffUserName(string? userName)
    {
        var value = (userName ?? string.Empty).Trim().ToLowerInvariant();
        var cleaned = new string(value.Where(character =>
                char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            .ToArray());
        return cleaned.Length > 80 ? cleaned[..80] : cleaned;
    }

    public Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "users.staff.manage", "users.manage" }, "You do not have permission to delete staff users.");
        if (id <= 0)
            throw new BusinessRuleException("Staff user is required.");
        return _repository.DeleteStaffUserAsync(id, cancellationToken);
    }

    public Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default)
        => _repository.GetApprovalRulesAsync(cancellationToken);

    public Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        EnsureAnyPermission(new[] { "users.approvals.manage", "users.manage" }, "You do not have permission to manage approval rules.");
        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new BusinessRuleException("Approval action is required.");
        // An approver role is needed only when approval is required, and null or non-positive ids
        // both fail.
        if (request.RequiresApproval && (request.ApproverRoleId is null or <= 0))
            throw new BusinessRuleException("Choose an approver role when approval is required.");
        return _repository.SaveApprovalRuleAsync(request, cancellationToken);
    }

    /// <summary>
    /// Only the action, outlet and a positive amount are checked here. The repository creates and
    /// stores the OTP.
    /// </summary>
    public async Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new BusinessRuleException("Approval action is required.");
        if (request.OutletId <= 0)
            throw new BusinessRuleException("Outlet is required for OTP approval.");
        if (request.Amount <= 0)
            throw new BusinessRuleException("Credit amount is required for OTP approval.");
        // The code reaches the approvers only, through the pending list; the one asking gets none.
        var created = await _repository.CreateApprovalOtpAsync(request, cancellationToken);
        created.OtpCode = string.Empty;
        return created;
    }

    public Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default)
    {
        if (request.RequestId == Guid.Empty)
            throw new BusinessRuleException("OTP request is required.");
        if (string.IsNullOrWhiteSpace(request.OtpCode))
            throw new BusinessRuleException("Enter the approval OTP.");
        // The OTP must be exactly 6 digits after trimming, so " 123456 " passes and "12345a"
        // fails.
        if (request.OtpCode.Trim().Length != 6 || !request.OtpCode.Trim().All(char.IsDigit))
            throw new BusinessRuleException("Approval OTP must be 6 digits.");
        return _repository.ValidateApprovalOtpAsync(request, cancellationToken);
    }

    public Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default)
        => _repository.GetPendingApprovalOtpsAsync(cancellationToken);

    public Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ActionCode))
            throw new BusinessRuleException("Approval action is required.");
        if (request.OutletId <= 0)
            throw new BusinessRuleException("Outlet is required for approval.");
        return _repository.ValidateApprovalAsync(request, cancellationToken);
    }

    public Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default)
    {
        // The page size is clamped to 25–500, so 0 becomes 25 and 1000 becomes 500.
        filter.Take = Math.Clamp(filter.Take, 25, 500);
        return _repository.GetApprovalAuditLogsAsync(filter, cancellationToken);
    }

    /// <summary>
    /// Missing credentials return a failed result instead of throwing. The token is 48 random
    /// bytes, which is 64 Base64 characters, and it is valid for 12 hours.
    /// </summary>
    public async Task<LoginResultDto> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
            return new LoginResultDto { IsSuccess = false, Message = "User name and password are required." };
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        var expiresAt = DateTime.UtcNow.AddHours(12);
        // The repository receives only the token's hash and expiry. The plain token is attached to
        // the result only after a successful login.
        var result = await _repository.LoginAsync(request, HashToken(token), expiresAt, cancellationToken);
        if (result.IsSuccess)
        {
            result.SessionToken = token;
            result.ExpiresAt = expiresAt;
        }
        return result;
    }

    /// <summary>
    /// A blank token returns null without touching the repository. Otherwise the token is hashed
    /// the same way as at login, so the lookups match.
    /// </summary>
    public Task<AuthUserDto?> GetSessionUserAsync(string? sessionToken, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(sessionToken) ? Task.FromResult<AuthUserDto?>(null) : _repository.GetSessionUserAsync(HashToken(sessionToken), cancellationToken);

    public Task LogoutAsync(string? sessionToken, CancellationToken cancellationToken = default)
        => string.IsNullOrWhiteSpace(sessionToken) ? Task.CompletedTask : _repository.LogoutAsync(HashToken(sessionToken), cancellationToken);

    /// <summary>
    /// SHA-256 over the UTF-8 bytes, rendered as 64 upper-case hex characters.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Four codes map to specific currencies. Null, blank or any other code becomes INR, matched
    /// ignoring case and surrounding spaces.
    /// </summary>
    private static CurrencySettingsDto ToCurrencySettings(string? currencyCode)
        => (currencyCode ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "USD" => new CurrencySettingsDto { CurrencyCode = "USD", CurrencySymbol = "$", CurrencyName = "US Dollar" },
            "EUR" => new CurrencySettingsDto { CurrencyCode = "EUR", CurrencySymbol = "€", CurrencyName = "Euro" },
            "GBP" => new CurrencySettingsDto { CurrencyCode = "GBP", CurrencySymbol = "£", CurrencyName = "British Pound" },
            "AED" => new CurrencySettingsDto { CurrencyCode = "AED", CurrencySymbol = "د.إ", CurrencyName = "UAE Dirham" },
            _ => new CurrencySettingsDto { CurrencyCode = "INR", CurrencySymbol = "₹", CurrencyName = "Indian Rupee" }
        };

    /// <summary>
    /// Upper-cases the prefix, keeps letters, digits, '-' and '_', and caps it at 24 characters. "
    /// inv/25 " becomes "INV25", and "///" falls back to the default.
    /// </summary>
    private static string CleanPrefix(string value, string fallback)
    {
        var cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToUpperInvariant();
        cleaned = new string(cleaned.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned[..Math.Min(cleaned.Length, 24)];
    }

    /// <summary>
    /// Only exact-case tokens from the list are kept. "YYYYMMDD" or any unknown token becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeSeriesDateToken(string? value)
        => value?.Trim() switch
        {
            "yyyyMMdd" or "yyMMdd" or "yyyyMM" or "yyMM" or "yyyy" or "yy" or "MMdd" or "dd" => value.Trim(),
            _ => string.Empty
        };

    /// <summary>
    /// Only exact "Daily", "Monthly" or "Yearly" are kept. Anything else, including null or
    /// different casing, becomes "Never".
    /// </summary>
    private static string NormalizeResetFrequency(string? value)
        => value?.Trim() switch
        {
            "Daily" or "Monthly" or "Yearly" => value.Trim(),
            _ => "Never"
        };

    /// <summary>
    /// Compares the decimal digit count with the padding. 999 with padding 3 fits, while 1000 with
    /// padding 3 does not.
    /// </summary>
    private static bool ExceedsConfiguredPadding(long nextNumber, int padding)
    {
        var next = Math.Max(1, nextNumber).ToString();
        return next.Length > Math.Clamp(padding, 1, 18);
    }

    private bool IsOwnerAdmin()
        => string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_currentUser.RoleCode, "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A failure raises a business-rule exception carrying the caller's message.
    /// </summary>
    private void EnsureFinanceSeriesAccess(string message)
    {
        if (_currentUser.IsSuperAdmin || IsOwnerAdmin() || _currentUser.HasPermission("finance.series.manage"))
            return;

        throw new BusinessRuleException(message);
    }

    /// <summary>
    /// Returns the canonical label for a case-insensitive match. Unknown or blank input becomes
    /// "CGST + SGST".
    /// </summary>
    private static string NormalizeGstType(string? value)
    {
        var type = value?.Trim() ?? string.Empty;
        return new[] { "CGST + SGST", "CGST + UGST/UTGST", "IGST", "Exempt", "Non-GST" }.FirstOrDefault(item => item.Equals(type, StringComparison.OrdinalIgnoreCase)) ?? "CGST + SGST";
    }

    /// <summary>
    /// Both helpers raise a business-rule exception, not an authorization exception, when the check
    /// fails.
    /// </summary>
    private void EnsurePermission(string permissionCode, string message)
    {
        if (!_currentUser.HasPermission(permissionCode))
            throw new BusinessRuleException(message);
    }

    /// <summary>
    /// Passes if the caller holds at least one of the listed codes.
    /// </summary>
    private void EnsureAnyPermission(string[] permissionCodes, string message)
    {
        if (!permissionCodes.Any(_currentUser.HasPermission))
            throw new BusinessRuleException(message);
    }
}
