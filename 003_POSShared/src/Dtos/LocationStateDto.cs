/*
 * A state with its code, name and its country's code.
 */
namespace POS.Shared.Dtos;

public class LocationStateDto
{
    public string Code { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
