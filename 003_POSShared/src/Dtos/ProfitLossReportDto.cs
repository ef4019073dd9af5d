namespace POS.Shared.Dtos;

public class ProfitLossReportDto
{
}
