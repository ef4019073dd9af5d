/*
 * Reads owner-dashboard data: global credit policy settings from stored key/value settings, and a
 * five-day revenue and bill-count trend from the tenant's invoices. For settings, raw values are
 * loaded and their keys normalized. ReadCreditPolicySettings then fills the switches, and the
 * numeric limits are read separately.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    // -- Reads global credit policy settings.
    public async Task<CreditPolicySettingsDto> GetCreditPolicySettingsAsync(CancellationToken cancellationToken = default)
    {
        var values = await NormalizeSettingsKeys(await LoadSettingValuesAsync(cancellationToken));
        // The CreditPolicy.* switches and limit are read by their full keys.
        var settings = ReadCreditPolicySettings(values);
        // These run after ReadCreditPolicySettings, so any value it set on these properties is
        // replaced by the lookup here.
        settings.DefaultDueDays = GetInt(values, "default_due_days");
        settings.MaxCreditInvoicesPerCustomer = GetInt(values, "max_credit_invoices_per_customer");
        settings.MaxCreditBalancePerCustomer = GetDecimal(values, "max_credit_balance_per_customer");
        settings.OutstandingBalanceThreshold = GetDecimal(values, "outstanding_balance_threshold");
        settings.OverdueInvoiceThreshold = GetInt(values, "overdue_invoice_threshold");
        settings.PaymentVelocityDaysThreshold = GetInt(values, "payment_velocity_days_threshold");
        settings.CreditUtilizationThreshold = GetDecimal(values, "utilization_threshold");
        settings.PlanExpiryWarningDays = GetInt(values, "plan_expiry_warning_days");
        settings.PlanExpiryFreezeDays = GetInt(values, "plan_expiry_freeze_days");
        return settings;
    }

    // -- Gets primary-database trend data for the owner dashboard.
    public async Task<List<OwnerDashboardTrendDto>> GetDashboardTrendAsync(CancellationToken cancellationToken = default)
    {
        // The window is computed in UTC, so near midnight the current day can differ from the
        // local calendar day.
        var today = DateTime.UtcNow.Date;
        // Today minus four plus today gives five days, matching the Range(0, 5) below.
        var fromDate = today.AddDays(-4);
        // The exclusive upper bound of tomorrow keeps invoices from any time today.
        var invoices = await TenantInvoices()
            .Where(invoice => invoice.InvoiceDate >= fromDate && invoice.InvoiceDate < today.AddDays(1))
            .GroupBy(invoice => invoice.InvoiceDate.Date)
            .Select(group => new { Date = group.Key, Revenue = group.Sum(invoice => invoice.GrandTotal), Bills = group.Count() })
            .ToListAsync(cancellationToken);

        // The output always has five days. For example, if today is Friday, the days are Monday
        // through Friday, and a day with no invoices gets Revenue 0 and Usage 0.
        return Enumerable.Range(0, 5).Select(offset => fromDate.AddDays(offset)).Select(day =>
        {
            var item = invoices.FirstOrDefault(row => row.Date == day);
            // The "ddd" label uses the current culture's abbreviated day name. Usage carries the
            // bill count.
            return new OwnerDashboardTrendDto { Label = day.ToString("ddd"), Revenue = item?.Revenue ?? 0, Usage = item?.Bills ?? 0 };
        }).ToList();
    }
}
