namespace POS.Shared.Dtos;

public class SalesReportRequestDto
{
}
