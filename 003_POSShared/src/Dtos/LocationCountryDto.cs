/*
 * A country's code and name pair.
 */
namespace POS.Shared.Dtos;

public class LocationCountryDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
