/*
 * Declares what is known about the caller: super-admin flag, optional user or staff user id, role,
 * tenant, outlet ids and permission codes. HasPermission checks one code.
 */
namespace POS.Application.Interfaces.Services;

public interface ICurrentUserContext
{
    bool IsSuperAdmin { get; }
    int? UserId { get; }
    int? StaffUserId { get; }
    string? RoleCode { get; }
    string? DisplayName { get; }
    int? ClientTenantId { get; }
    IReadOnlyList<int> OutletIds { get; }
    IReadOnlyList<string> PermissionCodes { get; }

    bool HasPermission(string permissionCode);
}
