/*
 * A city name tagged with the code of its state.
 */
namespace POS.Shared.Dtos;

public class LocationCityDto
{
    public string Name { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
}
