namespace POS.Shared.Dtos;

public class OwnerDashboardDto
{
}
