namespace POS.Shared.Dtos;

public class LocationCountryDto
{
}
