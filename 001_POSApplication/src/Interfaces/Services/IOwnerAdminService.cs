/*
 * Declares the owner back-office contract as asynchronous operations over shared DTOs. It covers
 * outlets and their location lookups, tables, menus, currency, credit policy, coupons, invoice
 * series, tax rules, receipt templates, print routes, client tenants and subscriptions, roles,
 * staff, approval rules and OTPs, and session login. Every member takes an optional cancellation
 * token as its last parameter. Most Save methods take a separate upsert DTO and return the read
 * DTO. Every Delete method takes only an int id and returns no value.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IOwnerAdminService
{
    Task<OwnerDashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
    Task<List<OutletDto>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task<OutletDto> SaveOutletAsync(OutletUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an OutletDto, so a caller can refresh that one outlet without calling
    /// GetOutletsAsync again.
    /// </summary>
    Task<OutletDto> RegenerateCaptainSyncCodeAsync(int outletId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The location lookups chain: countries come first, then states for a country code, then
    /// cities for a state code. GetCitiesAsync takes only the state code, not the country.
    /// </summary>
    Task<List<LocationCountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default);
    Task<List<LocationStateDto>> GetStatesAsync(string countryCode, CancellationToken cancellationToken = default);
    Task<List<LocationCityDto>> GetCitiesAsync(string stateCode, CancellationToken cancellationToken = default);
    Task<List<AdminDiningTableDto>> GetTablesAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminDiningTableDto> SaveTableAsync(DiningTableUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTableAsync(int id, CancellationToken cancellationToken = default);
    Task<List<AdminMenuDto>> GetMenusAsync(int outletId, CancellationToken cancellationToken = default);
    Task<AdminMenuDto> SaveMenuAsync(MenuUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteMenuAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Assignments are read by menu id, but the save takes a request DTO and returns the same
    /// MenuAssignmentsDto shape, so the response can replace what the caller holds.
    /// </summary>
    Task<MenuAssignmentsDto> GetMenuAssignmentsAsync(int menuId, CancellationToken cancellationToken = default);
    Task<MenuAssignmentsDto> SaveMenuAssignmentsAsync(MenuAssignmentUpsertDto request, CancellationToken cancellationToken = default);
    Task<CurrencySettingsDto> GetCurrencySettingsAsync(CancellationToken cancellationToken = default);
    Task<CurrencySettingsDto> SaveCurrencySettingsAsync(CurrencySettingsUpsertDto request, CancellationToken cancellationToken = default);
    Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike currency settings, credit policy is saved with the same DTO type that is read, with
    /// no separate upsert type.
    /// </summary>
    Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both filters are optional. A caller passing only an outlet must name outletId or also pass
    /// activeOnly, since activeOnly comes first.
    /// </summary>
    Task<List<DiscountCouponDto>> GetDiscountCouponsAsync(bool activeOnly = false, int? outletId = null, CancellationToken cancellationToken = default);
    Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteDiscountCouponAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle getting no coupon back. bestOffer defaults to
    /// false and sits before the token.
    /// </summary>
    Task<DiscountCouponDto?> QuoteCouponRedemptionAsync(CouponRedemptionQuoteDto request, bool bestOffer = false, CancellationToken cancellationToken = default);
    Task<List<InvoiceSeriesSettingsDto>> GetInvoiceSeriesSettingsAsync(CancellationToken cancellationToken = default);
    Task<InvoiceSeriesSettingsDto> SaveInvoiceSeriesSettingsAsync(InvoiceSeriesSettingsUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The tenant id is optional here and in the subscription and tax profile reads below. A caller
    /// can omit it and pass only a token by name.
    /// </summary>
    Task<List<TaxRuleDto>> GetTaxRulesAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<TaxRuleDto> SaveTaxRuleAsync(TaxRuleUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteTaxRuleAsync(int id, CancellationToken cancellationToken = default);
    Task<ReceiptTemplateSettingsDto> GetReceiptTemplateSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// As with credit policy, receipt template settings use one DTO type for both reading and
    /// saving.
    /// </summary>
    Task<ReceiptTemplateSettingsDto> SaveReceiptTemplateSettingsAsync(ReceiptTemplateSettingsDto request, CancellationToken cancellationToken = default);
    Task<List<PrintRouteDto>> GetPrintRoutesAsync(int? outletId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// outletId is nullable but has no default, so callers must pass it, even as null, along with
    /// the print type string. The route result may be null.
    /// </summary>
    Task<PrintRouteDto?> ResolvePrintRouteAsync(int? outletId, string printType, CancellationToken cancellationToken = default);
    Task<PrintRouteDto> SavePrintRouteAsync(PrintRouteUpsertDto request, CancellationToken cancellationToken = default);
    Task DeletePrintRouteAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default);
    Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default);
    Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default);
    Task<TenantSubscriptionDto> GetSubscriptionAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Alert ids are long, while every other id in this contract is int.
    /// </summary>
    Task MarkSubscriptionAlertReadAsync(long alertId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same TenantSubscriptionDto type as GetSubscriptionAsync, so the caller can use
    /// the response as the current subscription.
    /// </summary>
    Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request, CancellationToken cancellationToken = default);
    Task<ClientTaxProfileDto> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default);
    Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default);
    Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default);
    Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default);
    Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default);
    Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default);
    Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default);
    Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default);
    Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creating an OTP returns the same ApprovalOtpRequestDto type that GetPendingApprovalOtpsAsync
    /// lists.
    /// </summary>
    Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// OTP validation and ValidateApprovalAsync both yield ApprovalValidationResultDto, so callers
    /// can handle either approval path with one result type.
    /// </summary>
    Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default);
    Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default);
    Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The filter DTO is required, with no default.
    /// </summary>
    Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default);
    Task<LoginResultDto> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The session user is nullable, so callers must treat a null result as no session for that
    /// token string. LogoutAsync takes the same kind of token.
    /// </summary>
    Task<AuthUserDto?> GetSessionUserAsync(string sessionToken, CancellationToken cancellationToken = default);
    Task LogoutAsync(string sessionToken, CancellationToken cancellationToken = default);
}
