/*
 * Defines the string keys for the credit-policy settings as constants, so every reader and writer
 * of those settings shares one spelling. All nine keys start with "Credit." and then name one
 * setting.
 */
namespace POS.Shared.Common;

/// <summary>
/// Keys of the settings kept as key/value rows in AppSettings.
/// </summary>
public static class AppSettingRegistry
{
    /// <summary>
    /// These are const, so their text is copied into each calling assembly at compile time.
    /// Changing a value means rebuilding those callers, and rows already stored under the old key
    /// will no longer match.
    /// </summary>
    public const string CreditOutstandingBalanceThreshold = "Credit.OutstandingBalanceThreshold";
    public const string CreditOverdueInvoiceThreshold = "Credit.OverdueInvoiceThreshold";
    public const string CreditPaymentVelocityDaysThreshold = "Credit.PaymentVelocityDaysThreshold";
    /// <summary>
    /// The text after "Credit." names a property of CreditPolicySettingsDto for every key except
    /// this one, whose property there is called CreditUtilizationThreshold.
    /// </summary>
    public const string CreditUtilizationThreshold = "Credit.UtilizationThreshold";
    public const string CreditPlanExpiryWarningDays = "Credit.PlanExpiryWarningDays";
    public const string CreditPlanExpiryFreezeDays = "Credit.PlanExpiryFreezeDays";
    public const string CreditDefaultDueDays = "Credit.DefaultDueDays";
    public const string CreditMaxCreditInvoicesPerCustomer = "Credit.MaxCreditInvoicesPerCustomer";
    public const string CreditMaxCreditBalancePerCustomer = "Credit.MaxCreditBalancePerCustomer";
}
