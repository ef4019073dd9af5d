namespace POS.Shared.Dtos;

public class PurchaseReturnFilterDto
{
}
