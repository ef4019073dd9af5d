/*
 * Holds the currency code with its resolved name and symbol.
 */
namespace POS.Shared.Dtos;

public class CurrencySettingsDto
{
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencyName { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
}
