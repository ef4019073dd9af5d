namespace POS.Shared.Dtos;

public class SalesReportDto
{
}
