using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;

namespace POS.Api;

/// <summary>
/// The caller of one request, filled from the session user once the bearer token is read. Empty
/// until then, so a request without a session has no user, tenant, outlets or permissions.
/// </summary>
public class CurrentUserContext : ICurrentUserContext
{
    public bool IsSuperAdmin { get; private set; }
    public int? UserId { get; private set; }
    public int? StaffUserId { get; private set; }
    public string? RoleCode { get; private set; }
    public string? DisplayName { get; private set; }
    public int? ClientTenantId { get; private set; }
    public IReadOnlyList<int> OutletIds { get; private set; } = new List<int>();
    public IReadOnlyList<string> PermissionCodes { get; private set; } = new List<string>();

    /// <summary>
    /// The session procedure gives owner and platform users the single permission code "*", which
    /// stands for every permission.
    /// </summary>
    public bool HasPermission(string permissionCode)
        => PermissionCodes.Any(code => code == "*" || string.Equals(code, permissionCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Takes the caller from the session user. The platform account is the auth user whose
    /// UserType is SuperAdmin; owners are OwnerAdmin and staff are Staff.
    /// </summary>
    public void SetUser(AuthUserDto user)
    {
        IsSuperAdmin = string.Equals(user.UserType, "SuperAdmin", StringComparison.OrdinalIgnoreCase);
        UserId = user.UserId;
        StaffUserId = user.StaffUserId;
        RoleCode = user.RoleCode;
        DisplayName = user.DisplayName;
        ClientTenantId = user.ClientTenantId;
        OutletIds = user.OutletIds;
        PermissionCodes = user.PermissionCodes;
    }
}
