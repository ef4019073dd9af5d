/*
 * Creates the client tenant table and a tenant link on auth users, then installs two procedures.
 * One lists every client with its owner login. The other inserts or updates a client, creates or
 * updates its owner login in the same transaction, and returns the saved row. The schema script
 * checks for each table, column and index before creating it, so rerunning it leaves existing
 * objects as they are. Down drops only the two procedures.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// These attributes tie the migration to PosDbContext and give EF Core the id it records in its
    /// migrations history once this migration is applied.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260501100000_AddSuperAdminClients")]
    public class AddSuperAdminClients : Migration
    {
        /// <summary>
        /// The three SQL batches run in order: schema changes first, then the list procedure, then
        /// the upsert procedure that reads and writes the new table and column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existence checks through OBJECT_ID, COL_LENGTH and sys.indexes let this batch run on
            // a database where some parts already exist. The unique index on Code stops two
            // clients from sharing a code. ClientTenantId is added as nullable, so existing auth
            // users need no value.
            migrationBuilder.Sql(
                @"IF OBJECT_ID('dbo.ClientTenants', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ClientTenants
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ClientTenants PRIMARY KEY,
        Code nvarchar(30) NOT NULL,
        Name nvarchar(140) NOT NULL,
        ContactName nvarchar(120) NOT NULL CONSTRAINT DF_ClientTenants_ContactName DEFAULT '',
        ContactPhone nvarchar(20) NOT NULL CONSTRAINT DF_ClientTenants_ContactPhone DEFAULT '',
        ContactEmail nvarchar(120) NOT NULL CONSTRAINT DF_ClientTenants_ContactEmail DEFAULT '',
        City nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_City DEFAULT '',
        State nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_State DEFAULT '',
        IsActive bit NOT NULL CONSTRAINT DF_ClientTenants_IsActive DEFAULT 1,
        OwnerAuthUserId int NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ClientTenants_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NULL
    );
END

IF COL_LENGTH('dbo.AuthUsers', 'ClientTenantId') IS NULL
BEGIN
    ALTER TABLE dbo.AuthUsers ADD ClientTenantId int NULL;
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ClientTenants_Code' AND object_id = OBJECT_ID('dbo.ClientTenants'))
    CREATE UNIQUE INDEX UX_ClientTenants_Code ON dbo.ClientTenants(Code);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ClientTenants_OwnerAuthUserId' AND object_id = OBJECT_ID('dbo.ClientTenants'))
    CREATE INDEX IX_ClientTenants_OwnerAuthUserId ON dbo.ClientTenants(OwnerAuthUserId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_AuthUsers_ClientTenantId' AND object_id = OBJECT_ID('dbo.AuthUsers'))
    CREATE INDEX IX_AuthUsers_ClientTenantId ON dbo.AuthUsers(ClientTenantId);");

            // The LEFT JOIN keeps clients whose owner is unset or has no matching user, and ISNULL
            // turns their owner columns into empty strings. Active clients are listed first, then
            // sorted by name.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_GetClients
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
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
        ORDER BY c.IsActive DESC, c.Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END");

            // Id 0 inserts a client and takes its new key from SCOPE_IDENTITY; any other Id
            // updates that row. Code is trimmed and upper-cased, and the owner user name is
            // trimmed, lower-cased and matched against lower-cased UserName, so '  Admin1 ' finds
            // an existing 'ADMIN1'. A null or all-space password becomes NULL: a new owner then
            // fails with 51001 and everything rolls back, while an existing owner keeps its hash.
            // The owner gets the client's IsActive and tenant Id, is linked back through
            // OwnerAuthUserId, and the saved client is selected after commit.
            migrationBuilder.Sql(
                @"CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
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
END");
        }

        /// <summary>
        /// The upsert procedure is dropped before the list procedure, the reverse of the order in
        /// which Up created them. IF EXISTS keeps the drops from failing when a procedure is
        /// already gone.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_SuperAdmin_UpsertClient;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_SuperAdmin_GetClients;");
        }
    }
}
