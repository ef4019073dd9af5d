/*
 * Registers the back-office HTTP routes under an /admin subgroup. Each route is a one-line lambda
 * that hands its bound inputs to IOwnerAdminService and returns the task it gets back. Minimal API
 * binding fills the lambdas: route segments and simple parameters come from the path or query
 * string, DTO parameters come from the JSON body, the service comes from dependency injection, and
 * the CancellationToken comes from the request's abort token. The lambdas do no checking beyond
 * binding, so any rule for outlets, tables, menus, settings, coupons, tax, print routes, clients,
 * subscriptions, roles, staff and approvals is applied in the service.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api.Endpoints;

/// <summary>
/// The owner and platform back office: outlets, locations, tables, menus, settings, coupons, tax,
/// printing routes, clients, subscriptions, roles, staff and approvals. Login and sessions are under
/// /api/auth.
/// </summary>
public static class AdminEndpoints
{
    /// <summary>
    /// Call this once per group at startup. Mapping it twice adds duplicate endpoints, and requests
    /// to them then fail with an ambiguous-match error.
    /// </summary>
    public static void MapAdminEndpoints(this RouteGroupBuilder api)
    {
        // Routes below are relative to this subgroup, so /dashboard here answers at
        // /admin/dashboard beneath the prefix of the group passed in, kept apart from the sales
        // /dashboard.
        var admin = api.MapGroup("/admin");
        admin.MapGet("/dashboard", (IOwnerAdminService service, CancellationToken ct) => service.GetDashboardAsync(ct));

        admin.MapGet("/outlets", (IOwnerAdminService service, CancellationToken ct) => service.GetOutletsAsync(ct));
        admin.MapPost("/outlets", (OutletUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveOutletAsync(request, ct));
        // The :int constraint makes a non-numeric outlet segment miss this route and get a 404
        // instead of reaching the service.
        admin.MapPost("/outlets/{outletId:int}/captain-sync-code", (int outletId, IOwnerAdminService service, CancellationToken ct) => service.RegenerateCaptainSyncCodeAsync(outletId, ct));
        admin.MapGet("/countries", (IOwnerAdminService service, CancellationToken ct) => service.GetCountriesAsync(ct));
        // countryCode and stateCode are unconstrained path strings and are passed through as
        // typed, so any case or format rules belong to the service.
        admin.MapGet("/countries/{countryCode}/states", (string countryCode, IOwnerAdminService service, CancellationToken ct) => service.GetStatesAsync(countryCode, ct));
        admin.MapGet("/states/{stateCode}/cities", (string stateCode, IOwnerAdminService service, CancellationToken ct) => service.GetCitiesAsync(stateCode, ct));

        // GET /admin/outlets/7/tables calls GetTablesAsync(7). A table is then saved or deleted by
        // its own id or body, not through the outlet path.
        admin.MapGet("/outlets/{outletId:int}/tables", (int outletId, IOwnerAdminService service, CancellationToken ct) => service.GetTablesAsync(outletId, ct));
        admin.MapPost("/tables", (DiningTableUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveTableAsync(request, ct));
        admin.MapDelete("/tables/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeleteTableAsync(id, ct));
        admin.MapGet("/outlets/{outletId:int}/menus", (int outletId, IOwnerAdminService service, CancellationToken ct) => service.GetMenusAsync(outletId, ct));
        admin.MapPost("/menus", (MenuUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveMenuAsync(request, ct));
        admin.MapDelete("/menus/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeleteMenuAsync(id, ct));
        admin.MapGet("/menus/{menuId:int}/assignments", (int menuId, IOwnerAdminService service, CancellationToken ct) => service.GetMenuAssignmentsAsync(menuId, ct));
        // Assignments are read per menu, but this save path has no id segment, so everything it
        // applies to comes from the body.
        admin.MapPost("/menus/assignments", (MenuAssignmentUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveMenuAssignmentsAsync(request, ct));

        // Settings are written with PUT and a body, while most other saves here use POST. A
        // request with the wrong verb on a matching path gets a 405.
        admin.MapGet("/settings/currency", (IOwnerAdminService service, CancellationToken ct) => service.GetCurrencySettingsAsync(ct));
        admin.MapPut("/settings/currency", (CurrencySettingsUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveCurrencySettingsAsync(request, ct));
        admin.MapGet("/settings/credit-policy", (IOwnerAdminService service, CancellationToken ct) => service.GetCreditPolicySettingsAsync(ct));
        admin.MapPut("/settings/credit-policy", (CreditPolicySettingsDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveCreditPolicySettingsAsync(request, ct));
        admin.MapGet("/settings/receipt-template", (IOwnerAdminService service, CancellationToken ct) => service.GetReceiptTemplateSettingsAsync(ct));
        admin.MapPut("/settings/receipt-template", (ReceiptTemplateSettingsDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveReceiptTemplateSettingsAsync(request, ct));

        // outletId is nullable and may be left off, and activeOnly defaults to false. The service
        // takes the two in the opposite order, so GET /admin/coupons?outletId=4 calls
        // GetDiscountCouponsAsync(false, 4).
        admin.MapGet("/coupons", (int? outletId, IOwnerAdminService service, CancellationToken ct, bool activeOnly = false) => service.GetDiscountCouponsAsync(activeOnly, outletId, ct));
        admin.MapPost("/coupons", (DiscountCouponUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveDiscountCouponAsync(request, ct));
        admin.MapDelete("/coupons/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeleteDiscountCouponAsync(id, ct));
        // Body and query combine here: the quote request comes from JSON and bestOffer from the
        // query string, which stays false unless ?bestOffer=true is sent.
        admin.MapPost("/coupons/quote", (CouponRedemptionQuoteDto request, IOwnerAdminService service, CancellationToken ct, bool bestOffer = false) => service.QuoteCouponRedemptionAsync(request, bestOffer, ct));

        admin.MapGet("/invoice-series", (IOwnerAdminService service, CancellationToken ct) => service.GetInvoiceSeriesSettingsAsync(ct));
        admin.MapPost("/invoice-series", (InvoiceSeriesSettingsUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveInvoiceSeriesSettingsAsync(request, ct));
        // clientTenantId is an optional query value and reaches the service as null when it is
        // absent. The tax profile and subscription reads below bind it the same way.
        admin.MapGet("/tax-rules", (int? clientTenantId, IOwnerAdminService service, CancellationToken ct) => service.GetTaxRulesAsync(clientTenantId, ct));
        admin.MapPost("/tax-rules", (TaxRuleUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveTaxRuleAsync(request, ct));
        admin.MapDelete("/tax-rules/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeleteTaxRuleAsync(id, ct));
        admin.MapGet("/tax-profile", (int? clientTenantId, IOwnerAdminService service, CancellationToken ct) => service.GetClientTaxProfileAsync(clientTenantId, ct));

        admin.MapGet("/print-routes", (int? outletId, IOwnerAdminService service, CancellationToken ct) => service.GetPrintRoutesAsync(outletId, ct));
        // printType is a non-nullable string, so a request without ?printType= is rejected with
        // 400 before the service runs, while outletId may be omitted.
        admin.MapGet("/print-routes/resolve", (int? outletId, string printType, IOwnerAdminService service, CancellationToken ct) => service.ResolvePrintRouteAsync(outletId, printType, ct));
        admin.MapPost("/print-routes", (PrintRouteUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SavePrintRouteAsync(request, ct));
        admin.MapDelete("/print-routes/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeletePrintRouteAsync(id, ct));

        admin.MapGet("/clients", (IOwnerAdminService service, CancellationToken ct) => service.GetClientsAsync(ct));
        admin.MapGet("/clients/fleet", (IOwnerAdminService service, CancellationToken ct) => service.GetPlatformFleetAsync(ct));
        admin.MapPost("/clients", (ClientTenantUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveClientAsync(request, ct));

        admin.MapGet("/subscription/plans", (IOwnerAdminService service, CancellationToken ct) => service.GetSubscriptionPlansAsync(ct));
        admin.MapGet("/subscription", (int? clientTenantId, IOwnerAdminService service, CancellationToken ct) => service.GetSubscriptionAsync(clientTenantId, ct));
        admin.MapGet("/subscription/events", (int? clientTenantId, IOwnerAdminService service, CancellationToken ct) => service.GetSubscriptionEventsAsync(clientTenantId, ct));
        admin.MapGet("/subscription/alerts", (int? clientTenantId, IOwnerAdminService service, CancellationToken ct) => service.GetSubscriptionAlertsAsync(clientTenantId, ct));
        // alertId is a long, unlike the int ids elsewhere, so the :long constraint admits values
        // beyond int range, such as 3000000000.
        admin.MapPost("/subscription/alerts/{alertId:long}/read", (long alertId, IOwnerAdminService service, CancellationToken ct) => service.MarkSubscriptionAlertReadAsync(alertId, ct));
        admin.MapPost("/subscription/change", (SubscriptionChangeDto request, IOwnerAdminService service, CancellationToken ct) => service.ChangeSubscriptionAsync(request, ct));

        admin.MapGet("/permissions", (IOwnerAdminService service, CancellationToken ct) => service.GetPermissionsAsync(ct));
        admin.MapGet("/roles", (IOwnerAdminService service, CancellationToken ct) => service.GetRolesAsync(ct));
        admin.MapPost("/roles", (RoleUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveRoleAsync(request, ct));
        admin.MapGet("/staff", (IOwnerAdminService service, CancellationToken ct) => service.GetStaffUsersAsync(ct));
        admin.MapPost("/staff", (StaffUserUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveStaffUserAsync(request, ct));
        admin.MapDelete("/staff/{id:int}", (int id, IOwnerAdminService service, CancellationToken ct) => service.DeleteStaffUserAsync(id, ct));

        admin.MapGet("/approvals/rules", (IOwnerAdminService service, CancellationToken ct) => service.GetApprovalRulesAsync(ct));
        admin.MapPost("/approvals/rules", (ApprovalRuleUpsertDto request, IOwnerAdminService service, CancellationToken ct) => service.SaveApprovalRuleAsync(request, ct));
        // Approval validation and the OTP calls are POSTs because their request DTOs travel as
        // JSON bodies.
        admin.MapPost("/approvals/validate", (ApprovalValidationRequestDto request, IOwnerAdminService service, CancellationToken ct) => service.ValidateApprovalAsync(request, ct));
        admin.MapPost("/approvals/otp", (ApprovalOtpCreateDto request, IOwnerAdminService service, CancellationToken ct) => service.CreateApprovalOtpAsync(request, ct));
        admin.MapPost("/approvals/otp/validate", (ApprovalOtpValidateDto request, IOwnerAdminService service, CancellationToken ct) => service.ValidateApprovalOtpAsync(request, ct));
        admin.MapGet("/approvals/otp/pending", (IOwnerAdminService service, CancellationToken ct) => service.GetPendingApprovalOtpsAsync(ct));
        // The audit log is read with POST because its filter is a JSON body, and a GET to this
        // path would get a 405.
        admin.MapPost("/approvals/audit", (ApprovalAuditFilterDto filter, IOwnerAdminService service, CancellationToken ct) => service.GetApprovalAuditLogsAsync(filter, ct));
    }
}
