namespace POS.Shared.Dtos;

/// <summary>
/// Who a bill is assigned to. From fills blanks with the counter defaults, so the stored values
/// are never empty.
/// </summary>
public class BillAssignmentDto
{
    public string AssignedTo { get; set; } = "Counter Desk";
    public string AssignedRole { get; set; } = "Counter Desk";
    public int? AssignedStaffUserId { get; set; }
    public string? AssignedStaffName { get; set; }

    public static BillAssignmentDto From(string? assignedTo, string? assignedRole, int? assignedStaffUserId, string? assignedStaffName) =>
        new()
        {
            AssignedTo = string.IsNullOrWhiteSpace(assignedTo) ? "Counter Desk" : assignedTo.Trim(),
            AssignedRole = string.IsNullOrWhiteSpace(assignedRole) ? "Counter Desk" : assignedRole.Trim(),
            AssignedStaffUserId = assignedStaffUserId,
            AssignedStaffName = string.IsNullOrWhiteSpace(assignedStaffName) ? null : assignedStaffName.Trim()
        };
}
