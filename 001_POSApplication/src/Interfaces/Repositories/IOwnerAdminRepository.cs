/*
 * Declares the owner and platform administration surface. It works with DTOs rather than entities
 * and covers dashboards, outlets and location lists, tables, menus and their assignments,
 * currency, credit policy, coupons, invoice series, tax rules, receipt templates, print routes,
 * client tenants and subscriptions, permissions, roles and staff, approval rules with one-time
 * passwords, and session login. Each save method takes an upsert or settings DTO and returns the
 * saved DTO, so callers get back the stored state. Sessions are keyed by a token hash that the
 * caller supplies.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Repositories;

public interface IOwnerAdminRepository
{
    Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
    Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so a caller must handle the case where no outlet's sync code was
    /// regenerated.
    /// </summary>
    Task<OutletDto?> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default);
    Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// States are listed per country code and cities per state code, so a location picker loads
    /// countries, then states, then cities.
    /// </summary>
    Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default);
    Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default);
    Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTableAsync(int id, CancellationToken cancellationToken = default);
    Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Assignments are read by menu id and saved as a whole DTO, and the save returns the resulting
    /// assignments.
    /// </summary>
    Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default);
    Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The stored currency code may be null; saving returns a non-null code.
    /// </summary>
    Task<string?> GetCurrencyCodeAsync(CancellationToken cancellationToken = default);
    Task<string> SaveCurrencyCodeAsync(string currencyCode, CancellationToken cancellationToken = default);
    Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default);
    Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// By default activeOnly is false and no outlet is given; either argument can narrow the list.
    /// </summary>
    Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default);
    Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Quoting returns a nullable coupon and is separate from MarkCouponRedeemedAsync, which takes
    /// only the code and the outlet. A caller records a redemption with that second call. bestOffer
    /// defaults to false.
    /// </summary>
    Task<DiscountCouponDto?> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default);
    Task MarkCouponRedeemedAsync(string code, int outletId, CancellationToken cancellationToken = default);
    Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default);
    Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Like the subscription and tax-profile reads below, clientTenantId defaults to null.
    /// </summary>
    Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stored receipt template settings may be null, while saving always returns settings.
    /// </summary>
    Task<ReceiptTemplateSettingsDto?> GetReceiptTemplateSettingsAsync(CancellationToken cancellationToken = default);
    Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default);
    Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default);
    Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetPlatformFleetAsync returns a single dashboard DTO, unlike the per-client list above it.
    /// </summary>
    Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default);
    Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default);
    Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default);
    Task<TenantSubscriptionDto?> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alerts are identified by a long, while other ids in this interface are int.
    /// </summary>
    Task MarkSubscriptionAlertReadAsync(long alertId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Changing a subscription returns the tenant's resulting subscription.
    /// </summary>
    Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request, CancellationToken cancellationToken = default);
    Task<ClientTaxProfileDto?> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default);
    Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Roles can only be saved, while staff users can also be deleted.
    /// </summary>
    Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default);
    Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default);
    Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// CreateApprovalOtpAsync returns a request DTO, GetPendingApprovalOtpsAsync lists such
    /// requests, and ValidateApprovalOtpAsync checks one. ValidateApprovalAsync is a separate check
    /// built on a general validation request. Both validations return the same result type.
    /// </summary>
    Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller computes the session token hash and expiry and passes them in, so this interface
    /// receives only the hash. GetSessionUserAsync and LogoutAsync find the session by that same
    /// hash.
    /// </summary>
    Task<LoginResultDto> LoginAsync(LoginRequestDto request, string sessionTokenHash, DateTime expiresAt, CancellationToken cancellationToken = default);
    Task<AuthUserDto> GetSessionUserAsync(string sessionTokenHash, CancellationToken cancellationToken = default);
    Task LogoutAsync(string sessionTokenHash, CancellationToken cancellationToken = default);
}
