/*
 * Holds only Take, an int that defaults to 0 if the sender omits it.
 */
namespace POS.Shared.Dtos;

public class ApprovalAuditFilterDto
{
    public int Take { get; set; }
}
