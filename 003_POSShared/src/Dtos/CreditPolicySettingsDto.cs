/*
 * Holds credit-policy values: per-customer limits, thresholds, due and plan-expiry day counts, and
 * three boolean requirements.
 */
namespace POS.Shared.Dtos;

public class CreditPolicySettingsDto
{
    /// <summary>
    /// MaxCreditAmount and the three Require flags have no key in AppSettingRegistry. Every other
    /// property matches one of its keys.
    /// </summary>
    public decimal MaxCreditAmount { get; set; }
    public decimal CreditUtilizationThreshold { get; set; }
    public int DefaultDueDays { get; set; }
    public decimal MaxCreditBalancePerCustomer { get; set; }
    public int MaxCreditInvoicesPerCustomer { get; set; }
    public decimal OutstandingBalanceThreshold { get; set; }
    public int OverdueInvoiceThreshold { get; set; }
    public int PaymentVelocityDaysThreshold { get; set; }
    public int PlanExpiryFreezeDays { get; set; }
    public int PlanExpiryWarningDays { get; set; }
    public bool RequireApproval { get; set; }
    public bool RequireCustomerMobile { get; set; }
    public bool RequireReason { get; set; }
}
