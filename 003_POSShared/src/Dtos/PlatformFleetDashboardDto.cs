namespace POS.Shared.Dtos;

public class PlatformFleetDashboardDto
{
}
