/*
 * Fills in missing tenant links for owner accounts and replaces the stored procedure that resolves
 * a session token into the signed-in user's tenant, outlets and permissions. Up first copies each
 * owner's tenant id onto their AuthUsers row, then installs the procedure text held in
 * GetSessionUserProcedure. In that text, an auth user with no stored tenant falls back to the
 * tenant they own, and gets their tenant's active outlets. Down puts back the earlier procedure
 * but keeps the backfilled tenant ids.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute ties this migration to PosDbContext, and the Migration id string sets
/// its place in the ordered migration history.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260504123500_FixOwnerSessionTenantRecovery")]
public class FixOwnerSessionTenantRecovery : Migration
{
    /// <summary>
    /// The procedure takes the newest live session for the hash, meaning not revoked and not
    /// expired, by choosing the highest Id. If that session has an AuthUserId, the auth-user branch
    /// runs and RETURN skips the staff branch, so it wins when both ids are set. A session with
    /// neither id yields no result set. Outlet ids are joined with FOR XML PATH into a string such
    /// as ",3,7", and STUFF removes the first comma to give "3,7". When there are no rows the
    /// result is NULL, which ISNULL turns into ''. Auth users always get '*' as their permission
    /// codes. CATCH only rethrows the error.
    /// </summary>
    internal const string GetSessionUserProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @AuthUserId int = NULL;
        DECLARE @StaffUserId int = NULL;

        SELECT TOP (1) @AuthUserId = AuthUserId, @StaffUserId = StaffUserId
        FROM dbo.AuthSessions
        WHERE TokenHash = @SessionTokenHash AND RevokedAt IS NULL AND ExpiresAt > SYSUTCDATETIME()
        ORDER BY Id DESC;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   COALESCE(au.ClientTenantId, ct.Id) AS ClientTenantId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   ISNULL(STUFF((
                        SELECT ',' + CONVERT(nvarchar(20), o.Id)
                        FROM dbo.Outlets o
                        WHERE o.IsActive = 1
                          AND COALESCE(au.ClientTenantId, ct.Id) IS NOT NULL
                          AND o.ClientTenantId = COALESCE(au.ClientTenantId, ct.Id)
                        ORDER BY o.Id
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            LEFT JOIN dbo.ClientTenants ct ON ct.OwnerAuthUserId = au.Id
            WHERE au.Id = @AuthUserId AND au.IsActive = 1;
            RETURN;
        END

        IF @StaffUserId IS NOT NULL
        BEGIN
            SELECT su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
                   COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
                   su.FullName AS DisplayName, r.Code AS RoleCode, r.Name AS RoleName, CAST('Staff' AS nvarchar(40)) AS UserType,
                   ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                        FROM dbo.StaffUserOutlets suo
                        INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                        WHERE suo.StaffUserId = su.Id AND (su.ClientTenantId IS NULL OR o.ClientTenantId = su.ClientTenantId)
                        ORDER BY suo.OutletId
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                   ISNULL(STUFF((SELECT ',' + p.Code
                        FROM dbo.RolePermissions rp
                        INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                        WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1 AND p.IsActive = 1
                        ORDER BY p.Code
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
            FROM dbo.StaffUsers su
            INNER JOIN dbo.Roles r ON r.Id = su.RoleId
            WHERE su.Id = @StaffUserId AND su.IsActive = 1 AND r.IsActive = 1;
        END
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// The backfill runs before the procedure is replaced, so stored tenant ids are already in
    /// place once the new procedure is live.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Only rows whose ClientTenantId is NULL are changed, so tenant ids that already exist
        // stay as they are. Running the statement a second time changes nothing. For example, if
        // auth user 5 owns tenant 12 and has a NULL tenant, its ClientTenantId becomes 12.
        migrationBuilder.Sql("""
UPDATE au
SET au.ClientTenantId = ct.Id
FROM dbo.AuthUsers au
INNER JOIN dbo.ClientTenants ct ON ct.OwnerAuthUserId = au.Id
WHERE au.ClientTenantId IS NULL;
""");

        // CREATE OR ALTER means this statement works whether or not the procedure already exists.
        migrationBuilder.Sql(GetSessionUserProcedure);
    }

    /// <summary>
    /// Rolling back affects only the procedure, and the ClientTenantId values written by Up are
    /// kept.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The earlier procedure returns the auth user's stored ClientTenantId with no fallback to
        // an owned tenant, and always returns an empty OutletIds for auth users. Its staff branch
        // matches the current one.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @AuthUserId int = NULL;
        DECLARE @StaffUserId int = NULL;

        SELECT TOP (1) @AuthUserId = AuthUserId, @StaffUserId = StaffUserId
        FROM dbo.AuthSessions
        WHERE TokenHash = @SessionTokenHash AND RevokedAt IS NULL AND ExpiresAt > SYSUTCDATETIME()
        ORDER BY Id DESC;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT au.Id AS UserId, CAST(NULL AS int) AS StaffUserId, au.ClientTenantId, au.UserName, au.DisplayName,
                   au.RoleCode, au.RoleName, au.UserType, CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId AND au.IsActive = 1;
            RETURN;
        END

        IF @StaffUserId IS NOT NULL
        BEGIN
            SELECT su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
                   COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
                   su.FullName AS DisplayName, r.Code AS RoleCode, r.Name AS RoleName, CAST('Staff' AS nvarchar(40)) AS UserType,
                   ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                        FROM dbo.StaffUserOutlets suo
                        INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                        WHERE suo.StaffUserId = su.Id AND (su.ClientTenantId IS NULL OR o.ClientTenantId = su.ClientTenantId)
                        ORDER BY suo.OutletId
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
                   ISNULL(STUFF((SELECT ',' + p.Code
                        FROM dbo.RolePermissions rp
                        INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                        WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1 AND p.IsActive = 1
                        ORDER BY p.Code
                        FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
            FROM dbo.StaffUsers su
            INNER JOIN dbo.Roles r ON r.Id = su.RoleId
            WHERE su.Id = @StaffUserId AND su.IsActive = 1 AND r.IsActive = 1;
        END
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END
""");
    }
}
