/*
 * Sets up an Entity Framework Core migration that replaces the SQL Server procedure
 * dbo.usp_SuperAdmin_UpsertClient. Up installs a version that checks for clashes before writing
 * anything. It rejects a client code already used by another tenant, and an owner username that is
 * linked to another tenant or held by a non-owner account. Each case raises a numbered error with
 * a plain-English message. Down reinstalls a body that has the same parameters and write path but
 * none of these checks. In both versions the procedure saves the tenant row, then the owner login,
 * links the two, commits, and returns the saved tenant joined to its owner.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// These attributes bind the migration to PosDbContext and give it the id that Entity Framework
/// sorts by when it applies or reverts migrations.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260504130000_AddFriendlySuperAdminClientValidation")]
public class AddFriendlySuperAdminClientValidation : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // CREATE OR ALTER lets this script run whether or not the procedure already exists. The
        // raw string passes the T-SQL through unchanged, and the doubled quote in client''s is
        // T-SQL's own escape for an apostrophe. In the third check, a NULL ClientTenantId makes
        // the <> comparison unknown rather than true. For such a row only the RoleCode test can
        // reject it. The password is trimmed and an all-blank value becomes NULL. A new owner
        // login then gets error 51001, while an existing login keeps its stored hash. Error 51001
        // is raised after the tenant row is written. XACT_ABORT and the CATCH block roll that
        // write back, then rethrow the original error to the caller. The final SELECT runs after
        // COMMIT. Its LEFT JOIN returns empty strings for the owner columns if no owner row
        // matches.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(120),
    @ContactName nvarchar(120),
    @ContactPhone nvarchar(20),
    @ContactEmail nvarchar(120),
    @City nvarchar(80),
    @State nvarchar(80),
    @IsActive bit,
    @OwnerUserName nvarchar(80),
    @OwnerDisplayName nvarchar(120),
    @OwnerPassword nvarchar(120) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @ClientId int = @Id;
        DECLARE @OwnerAuthUserId int = NULL;
        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');
        DECLARE @ExistingCodeClientId int = NULL;
        DECLARE @OwnerLinkedClientId int = NULL;

        SELECT TOP (1) @ExistingCodeClientId = Id
        FROM dbo.ClientTenants
        WHERE Code = @CleanCode
          AND Id <> @ClientId;

        IF @ExistingCodeClientId IS NOT NULL
        BEGIN
            THROW 51011, 'This client code already exists. Open the existing client from the list to edit it, or choose a new code.', 1;
        END

        SELECT @OwnerAuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanOwnerUserName;

        IF @OwnerAuthUserId IS NOT NULL
        BEGIN
            SELECT TOP (1) @OwnerLinkedClientId = Id
            FROM dbo.ClientTenants
            WHERE OwnerAuthUserId = @OwnerAuthUserId
              AND Id <> @ClientId;

            IF @OwnerLinkedClientId IS NOT NULL
            BEGIN
                THROW 51012, 'This Owner Admin username is already linked to another client. Use a different username or edit that client instead.', 1;
            END

            IF EXISTS (SELECT 1 FROM dbo.AuthUsers WHERE Id = @OwnerAuthUserId AND (ISNULL(RoleCode, '') <> 'OWNER' OR ClientTenantId <> @ClientId))
            BEGIN
                THROW 51012, 'This username belongs to an existing account that cannot be used as this client''s Owner Admin. Use a different username.', 1;
            END
        END

        IF @ClientId = 0
        BEGIN
            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, City, State, IsActive)
            VALUES (@CleanCode,
                    LTRIM(RTRIM(@Name)),
                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                    LTRIM(RTRIM(ISNULL(@City, ''))),
                    LTRIM(RTRIM(ISNULL(@State, ''))),
                    @IsActive);
            SET @ClientId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.ClientTenants
            SET Code = @CleanCode,
                Name = LTRIM(RTRIM(@Name)),
                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                City = LTRIM(RTRIM(ISNULL(@City, ''))),
                State = LTRIM(RTRIM(ISNULL(@State, ''))),
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @ClientId;
        END

        IF @OwnerAuthUserId IS NULL
        BEGIN
            IF @CleanOwnerPassword IS NULL
            BEGIN
                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
            END

            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
            VALUES (@CleanOwnerUserName,
                    LTRIM(RTRIM(@OwnerDisplayName)),
                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                    'OWNER',
                    'Owner Admin',
                    'OwnerAdmin',
                    @IsActive,
                    @ClientId);
            SET @OwnerAuthUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.AuthUsers
            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                RoleCode = 'OWNER',
                RoleName = 'Owner Admin',
                UserType = 'OwnerAdmin',
                IsActive = @IsActive,
                ClientTenantId = @ClientId,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @OwnerAuthUserId;
        END

        UPDATE dbo.ClientTenants
        SET OwnerAuthUserId = @OwnerAuthUserId,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @ClientId;

        COMMIT TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        WHERE c.Id = @ClientId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }

    /// <summary>
    /// Down puts back a procedure with the same parameters and result columns, so callers work
    /// against either version. It performs no code or owner-link checks before writing. If the
    /// username already exists, that login is simply rewritten as this tenant's owner. This happens
    /// even if the login belonged to another tenant or had another role.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // 51001 is the only custom error this body raises. A blank password for a username that
        // does not yet exist is still rejected, and the tenant row written just before is rolled
        // back. Otherwise every call goes straight to the tenant write, the owner write and the
        // link update. Any duplicate code or shared owner is left to whatever the tables
        // themselves enforce.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(120),
    @ContactName nvarchar(120),
    @ContactPhone nvarchar(20),
    @ContactEmail nvarchar(120),
    @City nvarchar(80),
    @State nvarchar(80),
    @IsActive bit,
    @OwnerUserName nvarchar(80),
    @OwnerDisplayName nvarchar(120),
    @OwnerPassword nvarchar(120) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @ClientId int = @Id;
        DECLARE @OwnerAuthUserId int = NULL;
        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');

        SELECT @OwnerAuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanOwnerUserName;

        IF @ClientId = 0
        BEGIN
            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, City, State, IsActive)
            VALUES (@CleanCode,
                    LTRIM(RTRIM(@Name)),
                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                    LTRIM(RTRIM(ISNULL(@City, ''))),
                    LTRIM(RTRIM(ISNULL(@State, ''))),
                    @IsActive);
            SET @ClientId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.ClientTenants
            SET Code = @CleanCode,
                Name = LTRIM(RTRIM(@Name)),
                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                City = LTRIM(RTRIM(ISNULL(@City, ''))),
                State = LTRIM(RTRIM(ISNULL(@State, ''))),
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @ClientId;
        END

        IF @OwnerAuthUserId IS NULL
        BEGIN
            IF @CleanOwnerPassword IS NULL
            BEGIN
                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
            END

            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
            VALUES (@CleanOwnerUserName,
                    LTRIM(RTRIM(@OwnerDisplayName)),
                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                    'OWNER',
                    'Owner Admin',
                    'OwnerAdmin',
                    @IsActive,
                    @ClientId);
            SET @OwnerAuthUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.AuthUsers
            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                RoleCode = 'OWNER',
                RoleName = 'Owner Admin',
                UserType = 'OwnerAdmin',
                IsActive = @IsActive,
                ClientTenantId = @ClientId,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @OwnerAuthUserId;
        END

        UPDATE dbo.ClientTenants
        SET OwnerAuthUserId = @OwnerAuthUserId,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @ClientId;

        COMMIT TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        WHERE c.Id = @ClientId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }
}
