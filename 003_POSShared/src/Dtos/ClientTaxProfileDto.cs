namespace POS.Shared.Dtos;

public class ClientTaxProfileDto
{
}
