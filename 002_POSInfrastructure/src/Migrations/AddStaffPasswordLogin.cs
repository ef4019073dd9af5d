/*
 * Adds a nullable password hash to staff users and rewrites three stored procedures so that staff
 * can sign in with a password as well as a PIN. Up adds the column only when it is missing. It
 * then replaces the staff listing and upsert procedures so they report and write a HasPassword
 * flag. Finally it replaces the login procedure so that a staff match accepts either the PIN hash
 * or the password hash. Down puts back procedure text held on two other migration classes and then
 * drops the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// These attributes bind the migration to PosDbContext and give the id that Entity Framework
    /// uses to order it and to record it as applied.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260501090000_AddStaffPasswordLogin")]
    public class AddStaffPasswordLogin : Migration
    {
        /// <summary>
        /// The column is added first because the procedure bodies that follow name it. Each CREATE
        /// OR ALTER replaces any existing procedure of that name, so running these steps again
        /// leaves the same definitions.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL only when the column is absent, so a database that already
            // has PasswordHash is left unchanged. The varbinary(32) size matches the 32-byte
            // SHA2_256 hashes the procedures store, and NULL means no password has been set.
            migrationBuilder.Sql(
                @"IF COL_LENGTH('dbo.StaffUsers', 'PasswordHash') IS NULL
BEGIN
    ALTER TABLE dbo.StaffUsers ADD PasswordHash varbinary(32) NULL;
END");

            // HasPin and HasPassword are derived from whether each hash is NULL, so the hashes
            // themselves are never returned. FOR XML PATH joins each staff member's outlet rows
            // into one string, and STUFF removes the leading separator. For example, outlets 7 and
            // 3 become ",3,7" and then "3,7"; names use ", " so two characters are cut. A member
            // with no outlets gets NULL from STUFF, which ISNULL turns into ''. The inner join to
            // Roles omits staff whose RoleId has no role row.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT su.Id,
               su.FullName,
               su.PhoneNumber,
               su.Email,
               su.RoleId,
               r.Name AS RoleName,
               su.IsActive,
               CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
               CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ', ' + o.Name + ' (' + o.Code + ')'
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY o.Name
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        ORDER BY su.IsActive DESC, su.FullName;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END");

            // Blank or all-space Password and Pin values become NULL through NULLIF. On insert,
            // NULL stores no hash; on update, NULL keeps the current hash, so this procedure never
            // clears one. The outlet string is split on commas, pieces that are not integers are
            // dropped, and DISTINCT keeps the table variable's primary key from rejecting repeats.
            // For example, "2,5,x,5" yields 2 and 5. An @Id of 0 inserts a new row and takes its
            // id from SCOPE_IDENTITY; any other value updates that row. The outlet links are then
            // synced in two steps: links not in the set are deleted, and missing links are added.
            // Joining to Outlets ignores ids that have no outlet row. XACT_ABORT and the CATCH
            // rollback undo the whole change on any error. After commit, the saved row is returned
            // in the same shape as the listing.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
    @Id int,
    @FullName nvarchar(120),
    @PhoneNumber nvarchar(20),
    @Email nvarchar(120),
    @Password nvarchar(120) = NULL,
    @Pin nvarchar(12) = NULL,
    @RoleId int,
    @IsActive bit,
    @OutletIds nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @StaffUserId int = @Id;
        DECLARE @CleanPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@Password, ''))), '');
        DECLARE @CleanPin nvarchar(12) = NULLIF(LTRIM(RTRIM(ISNULL(@Pin, ''))), '');
        DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

        INSERT INTO @Outlets (OutletId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',')
        WHERE TRY_CONVERT(int, value) IS NOT NULL;

        IF @StaffUserId = 0
        BEGIN
            INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PasswordHash, PinHash, RoleId, IsActive)
            VALUES (LTRIM(RTRIM(@FullName)),
                    LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                    LTRIM(RTRIM(ISNULL(@Email, ''))),
                    CASE WHEN @CleanPassword IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                    CASE WHEN @CleanPin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                    @RoleId,
                    @IsActive);
            SET @StaffUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.StaffUsers
            SET FullName = LTRIM(RTRIM(@FullName)),
                PhoneNumber = LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                Email = LTRIM(RTRIM(ISNULL(@Email, ''))),
                PasswordHash = CASE WHEN @CleanPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                PinHash = CASE WHEN @CleanPin IS NULL THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                RoleId = @RoleId,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @StaffUserId;
        END

        DELETE suo
        FROM dbo.StaffUserOutlets suo
        WHERE suo.StaffUserId = @StaffUserId
          AND NOT EXISTS (SELECT 1 FROM @Outlets selected WHERE selected.OutletId = suo.OutletId);

        INSERT INTO dbo.StaffUserOutlets (StaffUserId, OutletId)
        SELECT @StaffUserId, selected.OutletId
        FROM @Outlets selected
        INNER JOIN dbo.Outlets o ON o.Id = selected.OutletId
        WHERE NOT EXISTS (
            SELECT 1
            FROM dbo.StaffUserOutlets existing
            WHERE existing.StaffUserId = @StaffUserId AND existing.OutletId = selected.OutletId
        );

        COMMIT TRANSACTION;

        SELECT su.Id,
               su.FullName,
               su.PhoneNumber,
               su.Email,
               su.RoleId,
               r.Name AS RoleName,
               su.IsActive,
               CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
               CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ', ' + o.Name + ' (' + o.Code + ')'
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY o.Name
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        WHERE su.Id = @StaffUserId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // The user name is trimmed and lowercased before comparison, while the secret is
            // hashed exactly as given. AuthUsers are checked first against their password hash.
            // Only when no active one matches is an active staff member sought by phone or email
            // whose PIN hash or password hash equals that hash. If nothing matches, the empty
            // transaction is committed and one row with IsSuccess 0 is returned with the same
            // columns as a success, and no session is written. Otherwise a session row is stored
            // with the caller's token hash and expiry before commit. An auth user then gets '*' as
            // PermissionCodes and no outlets. A staff member gets the sorted codes of the role's
            // allowed, active permissions. Their UserName falls back from phone, when not empty,
            // to email and then to full name.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_Auth_Login
    @UserName nvarchar(80),
    @Password nvarchar(120),
    @SessionTokenHash nvarchar(64),
    @ExpiresAt datetime2
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @AuthUserId int = NULL;
        DECLARE @StaffUserId int = NULL;
        DECLARE @CleanUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@UserName)));
        DECLARE @CleanSecret nvarchar(120) = ISNULL(@Password, '');

        SELECT TOP (1) @AuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanUserName
          AND IsActive = 1
          AND PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret));

        IF @AuthUserId IS NULL
        BEGIN
            SELECT TOP (1) @StaffUserId = su.Id
            FROM dbo.StaffUsers su
            WHERE su.IsActive = 1
              AND (LOWER(su.PhoneNumber) = @CleanUserName OR LOWER(su.Email) = @CleanUserName)
              AND (
                    su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret))
                 OR su.PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanSecret))
              );
        END

        IF @AuthUserId IS NULL AND @StaffUserId IS NULL
        BEGIN
            COMMIT TRANSACTION;
            SELECT CAST(0 AS bit) AS IsSuccess,
                   CAST('Invalid user name or password.' AS nvarchar(250)) AS Message,
                   CAST(NULL AS datetime2) AS ExpiresAt,
                   CAST(NULL AS int) AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   CAST('' AS nvarchar(80)) AS UserName,
                   CAST('' AS nvarchar(120)) AS DisplayName,
                   CAST('' AS nvarchar(40)) AS RoleCode,
                   CAST('' AS nvarchar(80)) AS RoleName,
                   CAST('' AS nvarchar(40)) AS UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('' AS nvarchar(max)) AS PermissionCodes;
            RETURN;
        END

        INSERT INTO dbo.AuthSessions (TokenHash, AuthUserId, StaffUserId, ExpiresAt)
        VALUES (@SessionTokenHash, @AuthUserId, @StaffUserId, @ExpiresAt);

        COMMIT TRANSACTION;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT CAST(1 AS bit) AS IsSuccess,
                   CAST('Login successful.' AS nvarchar(250)) AS Message,
                   @ExpiresAt AS ExpiresAt,
                   au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId;
            RETURN;
        END

        SELECT CAST(1 AS bit) AS IsSuccess,
               CAST('Login successful.' AS nvarchar(250)) AS Message,
               @ExpiresAt AS ExpiresAt,
               su.Id AS UserId,
               su.Id AS StaffUserId,
               COALESCE(NULLIF(su.PhoneNumber, ''), su.Email, su.FullName) AS UserName,
               su.FullName AS DisplayName,
               r.Code AS RoleCode,
               r.Name AS RoleName,
               CAST('Staff' AS nvarchar(40)) AS UserType,
               ISNULL(STUFF((
                    SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    WHERE suo.StaffUserId = su.Id
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((
                    SELECT ',' + p.Code
                    FROM dbo.RolePermissions rp
                    INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                    WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1 AND p.IsActive = 1
                    ORDER BY p.Code
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        WHERE su.Id = @StaffUserId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        /// <summary>
        /// The steps run in sequence within this one method, so the restored procedures are in
        /// place before the column they must not reference is removed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The procedures Up wrote read the PasswordHash column dropped below, so the earlier ones come back.
            migrationBuilder.Sql(AddOwnerAdminPermissions.GetStaffUsersProcedure);
            // The restored upsert text is read from a static member of AddOwnerAdminPermissions,
            // as is the listing text above. Down therefore reproduces whatever those members hold.
            migrationBuilder.Sql(AddOwnerAdminPermissions.UpsertStaffUserProcedure);
            // The login procedure text comes from AddAuthentication in the same way.
            migrationBuilder.Sql(AddAuthentication.LoginProcedure);
            // The same COL_LENGTH guard skips the drop when the column is already gone, so running
            // Down on such a database leaves the table as it is.
            migrationBuilder.Sql(
                @"IF COL_LENGTH('dbo.StaffUsers', 'PasswordHash') IS NOT NULL
BEGIN
    ALTER TABLE dbo.StaffUsers DROP COLUMN PasswordHash;
END");
        }
    }
}
