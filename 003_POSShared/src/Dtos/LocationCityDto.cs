namespace POS.Shared.Dtos;

public class LocationCityDto
{
}
