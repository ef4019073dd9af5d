/*
 * Saves owner-level settings and discount coupons through the shared EF context, and checks
 * whether a column exists on a hub registration table. The credit policy save turns each request
 * field into a string, upserts every pair into the key/value settings table, writes them with one
 * SaveChanges and then returns the settings as read back. The coupon save normalizes the code and
 * checks it is not a duplicate. It then loads or creates the coupon, copies the request onto it
 * with times converted to UTC and reloads the coupon with its related rows to build the reply.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Common;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// COL_LENGTH yields NULL when the table or column is absent, and the CASE turns that into a
    /// bit. The column name is passed as a parameter rather than built into the SQL text.
    /// </summary>
    private async Task<bool> HasOutletHubRegistrationColumnAsync(string columnName, CancellationToken cancellationToken)
    {
        await using DbCommand command = dbContext.Database.GetDbConnection().CreateCommand();
        // The command comes from the raw connection rather than from EF, so the transaction is
        // attached by hand before the command runs.
        AttachCurrentTransaction(command);
        command.CommandText = "SELECT CASE WHEN COL_LENGTH('dbo.OutletHubRegistrations', @ColumnName) IS NULL THEN CAST(0 AS bit) ELSE CAST(1 AS bit) END;";
        Add(command, "@ColumnName", columnName);
        await EnsureOpenAsync(cancellationToken);
        object? result = await command.ExecuteScalarAsync(cancellationToken);
        // Only a boolean true counts as present; null, DBNull or false all return false.
        return result is bool exists && exists;
    }
    public async Task<CreditPolicySettingsDto> SaveCreditPolicySettingsAsync(CreditPolicySettingsDto request, CancellationToken cancellationToken)
    {
        // Decimals use the invariant culture, so 1500.5 is stored as "1500.5" even under a
        // comma-decimal culture. Booleans are stored as "True" or "False".
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase)
        {
            [AppSettingRegistry.CreditOutstandingBalanceThreshold] = request.OutstandingBalanceThreshold.ToString(CultureInfo.InvariantCulture),
            [AppSettingRegistry.CreditOverdueInvoiceThreshold] = request.OverdueInvoiceThreshold.ToString(),
            [AppSettingRegistry.CreditPaymentVelocityDaysThreshold] = request.PaymentVelocityDaysThreshold.ToString(),
            [AppSettingRegistry.CreditUtilizationThreshold] = request.CreditUtilizationThreshold.ToString(CultureInfo.InvariantCulture),
            [AppSettingRegistry.CreditPlanExpiryWarningDays] = request.PlanExpiryWarningDays.ToString(),
            [AppSettingRegistry.CreditPlanExpiryFreezeDays] = request.PlanExpiryFreezeDays.ToString(),
            [AppSettingRegistry.CreditDefaultDueDays] = request.DefaultDueDays.ToString(),
            [AppSettingRegistry.CreditMaxCreditInvoicesPerCustomer] = request.MaxCreditInvoicesPerCustomer.ToString(),
            [AppSettingRegistry.CreditMaxCreditBalancePerCustomer] = request.MaxCreditBalancePerCustomer.ToString(CultureInfo.InvariantCulture),
            [CreditPolicyRequireCustomerMobileKey] = request.RequireCustomerMobile.ToString(),
            [CreditPolicyRequireApprovalKey] = request.RequireApproval.ToString(),
            [CreditPolicyRequireReasonKey] = request.RequireReason.ToString(),
            [CreditPolicyMaxAmountKey] = request.MaxCreditAmount.ToString(CultureInfo.InvariantCulture)
        };
        // All settings are loaded once and matched in memory without regard to case, so a stored
        // key that differs only in case is updated rather than duplicated.
        List<AppSetting> settings = await dbContext.AppSettings.ToListAsync(cancellationToken);
        foreach (KeyValuePair<string, string> pair in values)
        {
            AppSetting? setting = settings.FirstOrDefault(item => string.Equals(item.Key, pair.Key, StringComparison.OrdinalIgnoreCase));
            if (setting is null)
            {
                setting = new AppSetting { Key = pair.Key };
                dbContext.AppSettings.Add(setting);
            }
            // New settings are already tracked by Add, so the single SaveChanges below writes both
            // updates and inserts.
            setting.Value = pair.Value;
        }
        await dbContext.SaveChangesAsync(cancellationToken);
        // The reply is re-read through the getter, so it shows the values as they parse back from
        // storage.
        return await GetCreditPolicySettingsAsync(cancellationToken);
    }
    public async Task<DiscountCouponDto> SaveDiscountCouponAsync(DiscountCouponUpsertDto request, CancellationToken cancellationToken)
    {
        // A super admin gets a null tenant.
        int? tenantId = currentUserService.IsSuperAdmin ? null : currentUserService.ClientTenantId;
        // " save10 " becomes "SAVE10". The duplicate check excludes the coupon's own Id, so
        // re-saving an unchanged code passes.
        string code = request.Code.Trim().ToUpperInvariant();
        if (await TenantDiscountCoupons().FirstOrDefaultAsync(coupon => coupon.Id != request.Id && coupon.Code == code, cancellationToken) is not null) { throw new BusinessRuleException("A coupon with this code already exists.", null); }
        // An Id above zero means an edit, and an Id outside TenantDiscountCoupons is rejected. Any
        // other Id creates a coupon stamped with the tenant and the creation time.
        DiscountCoupon coupon = request.Id > 0 ? await TenantDiscountCoupons().FirstOrDefaultAsync(item => item.Id == request.Id, cancellationToken) ?? throw new BusinessRuleException("Coupon was not found.", null) : new DiscountCoupon { ClientTenantId = tenantId, CreatedAt = DateTime.UtcNow };
        if (request.Id <= 0) { dbContext.DiscountCoupons.Add(coupon); }
        // A new coupon already has its tenant. Other callers' saves set theirs again, while a super
        // admin's edit keeps the coupon's own.
        if (!currentUserService.IsSuperAdmin) { coupon.ClientTenantId = tenantId; }
        // The single OutletId is used only when the normalized list is empty.
        List<int> outletIds = NormalizeOutletIds(request.OutletIds); if (!outletIds.Any() && request.OutletId.HasValue) { outletIds.Add(request.OutletId.Value); }
        // [3] gives OutletId 3 and "3", [3,5] gives null and "3,5", and an empty list gives null
        // and "".
        coupon.OutletId = outletIds.Count == 1 ? outletIds[0] : null;
        coupon.OutletIdsCsv = string.Join(",", outletIds);
        coupon.Code = code; coupon.Name = request.Name.Trim(); coupon.DiscountType = request.DiscountType; coupon.Value = request.Value;
        coupon.MaximumDiscount = request.MaximumDiscount; coupon.MinimumSubtotal = request.MinimumSubtotal; coupon.MaxRedemptions = request.MaxRedemptions;
        coupon.MaxRedemptionsPerCustomer = request.MaxRedemptionsPerCustomer; coupon.CustomerId = request.CustomerId; coupon.CustomerPhone = request.CustomerPhone; coupon.CategoryId = request.CategoryId; coupon.ProductId = request.ProductId; coupon.FirstOrderOnly = request.FirstOrderOnly; coupon.SingleUsePerCustomer = request.SingleUsePerCustomer; coupon.ApprovalThresholdAmount = request.ApprovalThresholdAmount; coupon.ApprovalThresholdPercent = request.ApprovalThresholdPercent; coupon.ActiveDaysCsv = request.ActiveDaysCsv; coupon.ActiveStartTime = request.ActiveStartTime; coupon.ActiveEndTime = request.ActiveEndTime;
        // An Unspecified kind is read as server local time before conversion. Utc and Local values
        // are converted directly.
        coupon.StartsAt = request.StartsAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(request.StartsAt, DateTimeKind.Local).ToUniversalTime() : request.StartsAt.ToUniversalTime();
        // The same rule applies to the expiry time, and a null expiry stays null.
        coupon.ExpiresAt = request.ExpiresAt.HasValue ? request.ExpiresAt.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(request.ExpiresAt.Value, DateTimeKind.Local).ToUniversalTime() : request.ExpiresAt.Value.ToUniversalTime() : null;
        coupon.IsActive = request.IsActive; coupon.UpdatedAt = DateTime.UtcNow;
        await dbContext.SaveChangesAsync(cancellationToken);
        // Reloaded with outlet, customer, category and product included so the DTO can draw on
        // those related rows.
        DiscountCoupon fresh = await dbContext.DiscountCoupons.Include(item => item.Outlet).Include(item => item.Customer).Include(item => item.Category).Include(item => item.Product).FirstAsync(item => item.Id == coupon.Id, cancellationToken);
        return ToDiscountCouponDto(fresh, 0m);
    }
}
