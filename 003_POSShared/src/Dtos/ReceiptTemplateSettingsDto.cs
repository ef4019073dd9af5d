/*
 * Holds receipt layout settings: business header text, a default paper profile, footer text and
 * five Show flags that turn optional sections on or off.
 */
namespace POS.Shared.Dtos;

public class ReceiptTemplateSettingsDto
{
    public string AddressLine1 { get; set; } = string.Empty;
    public string AddressLine2 { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public string DefaultPaperProfile { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string TaxNumber { get; set; } = string.Empty;
    /// <summary>
    /// TaxNumberLabel is stored apart from TaxNumber, so this type does not fix the label text.
    /// </summary>
    public string TaxNumberLabel { get; set; } = string.Empty;
    /// <summary>
    /// The Show flags are plain bools that start false when not set.
    /// </summary>
    public bool ShowCustomerName { get; set; }
    public bool ShowOutletName { get; set; }
    public bool ShowPaymentDetails { get; set; }
    public bool ShowReprintLabel { get; set; }
    public bool ShowServiceMode { get; set; }
}
