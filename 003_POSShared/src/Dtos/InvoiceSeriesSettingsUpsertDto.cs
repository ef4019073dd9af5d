/*
 * Input for saving invoice and KOT series settings. It matches InvoiceSeriesSettingsDto without
 * the preview strings and the outlet code and name.
 */
namespace POS.Shared.Dtos;

public class InvoiceSeriesSettingsUpsertDto
{
    public int Id { get; set; }
    public string InvoiceDateToken { get; set; } = string.Empty;
    public int InvoicePadding { get; set; }
    public string InvoicePrefix { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string KotDateToken { get; set; } = string.Empty;
    public int KotPadding { get; set; }
    public string KotPrefix { get; set; } = string.Empty;
    public long NextInvoiceNumber { get; set; }
    public long NextKotNumber { get; set; }
    public int OutletId { get; set; }
    public string ResetFrequency { get; set; } = string.Empty;
}
