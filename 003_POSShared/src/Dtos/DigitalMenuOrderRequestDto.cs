/*
 * An order sent from a digital menu, with customer name and phone text, a table code, a free note
 * and its lines as DigitalMenuOrderLineDto.
 */
namespace POS.Shared.Dtos;

public class DigitalMenuOrderRequestDto
{
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public List<DigitalMenuOrderLineDto> Items { get; set; } = new();
    public string Note { get; set; } = string.Empty;
    public string TableCode { get; set; } = string.Empty;
}
