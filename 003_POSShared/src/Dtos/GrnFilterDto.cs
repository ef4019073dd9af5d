namespace POS.Shared.Dtos;

public class GrnFilterDto
{
}
