namespace POS.Shared.Dtos;

public class CreateInvoiceDto
{
}
