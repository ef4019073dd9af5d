namespace POS.Shared.Dtos;

public class MenuAssignmentsDto
{
}
