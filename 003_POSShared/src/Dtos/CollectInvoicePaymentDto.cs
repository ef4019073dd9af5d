namespace POS.Shared.Dtos;

public class CollectInvoicePaymentDto
{
}
