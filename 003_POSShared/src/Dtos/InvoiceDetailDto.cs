namespace POS.Shared.Dtos;

/// <summary>
/// The list header of an invoice plus its lines and payments.
/// </summary>
public class InvoiceDetailDto : InvoiceListDto
{
    public List<InvoiceItemDto> Items { get; set; } = new();
    public List<PaymentDto> Payments { get; set; } = new();
}
