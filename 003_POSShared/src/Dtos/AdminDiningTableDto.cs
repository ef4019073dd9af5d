namespace POS.Shared.Dtos;

public class AdminDiningTableDto
{
}
