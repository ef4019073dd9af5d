namespace POS.Shared.Dtos;

public class LocationStateDto
{
}
