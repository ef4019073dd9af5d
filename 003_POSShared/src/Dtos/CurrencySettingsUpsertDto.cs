/*
 * Accepts only the currency code; name and symbol appear only in CurrencySettingsDto.
 */
namespace POS.Shared.Dtos;

public class CurrencySettingsUpsertDto
{
    public string CurrencyCode { get; set; } = string.Empty;
}
