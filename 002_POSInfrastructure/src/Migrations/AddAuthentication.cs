/*
 * Adds login support to the POS database through raw SQL, without any model-based schema
 * operations. Up creates two tables and their indexes, each guarded so that existing objects are
 * kept. It then seeds one admin account and installs three stored procedures. usp_Auth_Login
 * checks credentials and stores a session row keyed by a token hash. usp_Auth_GetSessionUser
 * resolves that hash back to a user profile, and usp_Auth_Logout revokes it. Down removes
 * everything in reverse dependency order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Entity Framework Core binds this migration to PosDbContext. It records the Migration
    /// attribute's ID in its history table and sorts migrations by that ID.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260430110000_AddAuthentication")]
    public class AddAuthentication : Migration
    {
        /// <summary>
        /// The login procedure text is an internal constant, so code in the same assembly can reuse
        /// the exact script that Up runs. The user name is trimmed and lowercased, then tried first
        /// against AuthUsers by password hash. If that fails, it is tried against active StaffUsers
        /// by phone or email with the PIN hash. The hash is SHA-256 over the nvarchar bytes, so
        /// stored hashes must be built the same way to match. A failed login returns one row with
        /// IsSuccess 0 and the same columns as a success. A success inserts a session row with
        /// exactly one of the two user ids set. An AuthUsers login returns the permission code '*'
        /// and no outlets. A staff login returns comma lists built with FOR XML PATH, where STUFF
        /// drops the leading comma: outlets 3 and 7 give ",3,7", then "3,7". ISNULL turns an empty
        /// list into ''. Any error rolls back the transaction and is re-raised with its original
        /// message, severity and state.
        /// </summary>
        internal const string LoginProcedure = @"CREATE OR ALTER PROCEDURE dbo.usp_Auth_Login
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

        SELECT TOP (1) @AuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanUserName
          AND IsActive = 1
          AND PasswordHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Password));

        IF @AuthUserId IS NULL
        BEGIN
            SELECT TOP (1) @StaffUserId = su.Id
            FROM dbo.StaffUsers su
            WHERE su.IsActive = 1
              AND (LOWER(su.PhoneNumber) = @CleanUserName OR LOWER(su.Email) = @CleanUserName)
              AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Password));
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
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END";

        /// <summary>
        /// Applies the steps in dependency order. The tables come first, then the indexes on them,
        /// then the seed row. The procedures are last because they reference those tables.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each CREATE TABLE runs only when OBJECT_ID finds no table of that name. An existing
            // table is left unchanged even if its columns differ. The AuthSessions foreign key
            // references dbo.StaffUsers, so that table must already exist. PasswordHash is
            // varbinary(32), which is exactly the length of a SHA-256 digest.
            migrationBuilder.Sql(@"IF OBJECT_ID('dbo.AuthUsers', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuthUsers
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_AuthUsers PRIMARY KEY,
        UserName nvarchar(80) NOT NULL,
        DisplayName nvarchar(120) NOT NULL,
        PasswordHash varbinary(32) NOT NULL,
        RoleCode nvarchar(40) NOT NULL,
        RoleName nvarchar(80) NOT NULL,
        UserType nvarchar(40) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_AuthUsers_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_AuthUsers_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL
    );
END

IF OBJECT_ID('dbo.AuthSessions', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.AuthSessions
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_AuthSessions PRIMARY KEY,
        TokenHash nvarchar(64) NOT NULL,
        AuthUserId int NULL,
        StaffUserId int NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_AuthSessions_CreatedAt DEFAULT SYSUTCDATETIME(),
        ExpiresAt datetime2 NOT NULL,
        RevokedAt datetime2 NULL,
        CONSTRAINT FK_AuthSessions_AuthUsers_AuthUserId FOREIGN KEY (AuthUserId) REFERENCES dbo.AuthUsers(Id),
        CONSTRAINT FK_AuthSessions_StaffUsers_StaffUserId FOREIGN KEY (StaffUserId) REFERENCES dbo.StaffUsers(Id)
    );
END");

            // Each index is created only if sys.indexes has no index of that name on the table.
            // The unique index on TokenHash makes a second session with the same hash fail on
            // insert. Inside usp_Auth_Login, that failure goes through its CATCH block and reaches
            // the caller as an error.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_AuthUsers_UserName' AND object_id = OBJECT_ID('dbo.AuthUsers'))
    CREATE UNIQUE INDEX UX_AuthUsers_UserName ON dbo.AuthUsers(UserName);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_AuthSessions_TokenHash' AND object_id = OBJECT_ID('dbo.AuthSessions'))
    CREATE UNIQUE INDEX UX_AuthSessions_TokenHash ON dbo.AuthSessions(TokenHash);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuthSessions_Active' AND object_id = OBJECT_ID('dbo.AuthSessions'))
    CREATE INDEX IX_AuthSessions_Active ON dbo.AuthSessions(TokenHash, ExpiresAt, RevokedAt);");

            // Inserts the superadmin account only when no row has that exact user name. The
            // account's password hash is computed by the same HASHBYTES expression that
            // usp_Auth_Login uses. This ordering lets the seeded account pass the login check.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM dbo.AuthUsers WHERE UserName = 'superadmin')
BEGIN
    INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive)
    VALUES ('superadmin',
            'Super Admin',
            HASHBYTES('SHA2_256', CONVERT(varbinary(max), N'SUPERADMIN_PASSWORD_PLACEHOLDER')),
            'SuperAdmin',
            'Super Admin',
            'SuperAdmin',
            1);
END");

            // CREATE OR ALTER replaces any existing procedure of the same name, so running this
            // again updates the procedure's body.
            migrationBuilder.Sql(LoginProcedure);

            // Looks up the newest session with the given hash that is not revoked and not yet
            // expired. Expiry is compared with SYSUTCDATETIME, so ExpiresAt must be written in
            // UTC. The user's IsActive flag is checked again here, and for staff the role's flag
            // is checked too. If the session is missing or the user or role is inactive, no row
            // comes back; when no session matches at all, no result set is returned. This
            // procedure uses no explicit transaction, and its CATCH only re-raises the error.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Auth_GetSessionUser
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @AuthUserId int = NULL;
        DECLARE @StaffUserId int = NULL;

        SELECT TOP (1)
               @AuthUserId = AuthUserId,
               @StaffUserId = StaffUserId
        FROM dbo.AuthSessions
        WHERE TokenHash = @SessionTokenHash
          AND RevokedAt IS NULL
          AND ExpiresAt > SYSUTCDATETIME()
        ORDER BY Id DESC;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT au.Id AS UserId,
                   CAST(NULL AS int) AS StaffUserId,
                   au.UserName,
                   au.DisplayName,
                   au.RoleCode,
                   au.RoleName,
                   au.UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId AND au.IsActive = 1;
            RETURN;
        END

        IF @StaffUserId IS NOT NULL
        BEGIN
            SELECT su.Id AS UserId,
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
            WHERE su.Id = @StaffUserId AND su.IsActive = 1 AND r.IsActive = 1;
        END
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");

            // Stamps RevokedAt on every session with this hash that is not yet revoked. Calling it
            // again, or with an unknown hash, updates zero rows and raises no error. Revoked rows
            // then fail the RevokedAt IS NULL filter in usp_Auth_GetSessionUser.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Auth_Logout
    @SessionTokenHash nvarchar(64)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        UPDATE dbo.AuthSessions
        SET RevokedAt = SYSUTCDATETIME()
        WHERE TokenHash = @SessionTokenHash
          AND RevokedAt IS NULL;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");
        }

        /// <summary>
        /// Drops the procedures before the tables they read and write.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_Logout;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_GetSessionUser;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Auth_Login;");
            // AuthSessions is dropped before AuthUsers because its foreign key references
            // AuthUsers. Dropping AuthUsers first would fail while that constraint exists.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.AuthSessions;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.AuthUsers;");
        }
    }
}
