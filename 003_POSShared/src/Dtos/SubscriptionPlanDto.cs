namespace POS.Shared.Dtos;

public class SubscriptionPlanDto
{
}
