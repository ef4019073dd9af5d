/*
 * Sets up staff, role and permission storage for an owner-admin area of a SQL Server database,
 * using raw SQL batches that Up runs in order. Up creates five tables only where they are absent
 * and adds their indexes. It then seeds twelve permission codes and six system roles with their
 * permission links, and installs five stored procedures that list and upsert roles and staff
 * users. Each upsert procedure takes a comma-separated list of ids or codes, syncs the link rows
 * to that list inside a transaction, and returns the saved row in the same columns as the matching
 * list procedure. Down drops the procedures first, then the tables, children before parents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Ties this migration to PosDbContext, and gives it the id string that Entity Framework sorts on
/// to place it among the other migrations.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260430090000_AddOwnerAdminPermissions")]
public class AddOwnerAdminPermissions : Migration
{
    /// <summary>
    /// Text of the staff list procedure, kept as an internal constant so code in the same assembly
    /// can reach the exact script Up runs. For each staff user it returns the role name, a HasPin
    /// flag (1 when PinHash is not NULL) and two joined strings. OutletIds is built by FOR XML PATH
    /// as ",2,5"; STUFF at position 1 then removes one character, giving "2,5". OutletNames is
    /// built as ", Main (M1), Patio (P2)"; STUFF removes the leading comma and space. A user with
    /// no outlets gets NULL from STUFF, which ISNULL turns into ''. Rows are sorted active first,
    /// then by full name.
    /// </summary>
    internal const string GetStaffUsersProcedure = """
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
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
            END
            """;

    internal const string UpsertStaffUserProcedure = """
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
                @Id int,
                @FullName nvarchar(120),
                @PhoneNumber nvarchar(20),
                @Email nvarchar(120),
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
                    DECLARE @Outlets TABLE (OutletId int NOT NULL PRIMARY KEY);

                    INSERT INTO @Outlets (OutletId)
                    SELECT DISTINCT TRY_CONVERT(int, value)
                    FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',')
                    WHERE TRY_CONVERT(int, value) IS NOT NULL;

                    IF @StaffUserId = 0
                    BEGIN
                        INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PinHash, RoleId, IsActive)
                        VALUES (LTRIM(RTRIM(@FullName)),
                                LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))),
                                LTRIM(RTRIM(ISNULL(@Email, ''))),
                                CASE WHEN @Pin IS NULL OR LTRIM(RTRIM(@Pin)) = '' THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Pin)) END,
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
                            PinHash = CASE WHEN @Pin IS NULL OR LTRIM(RTRIM(@Pin)) = '' THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @Pin)) END,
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
            END
            """;

    /// <summary>
    /// Applies the schema and seed data in dependency order: tables, then indexes, then seed rows,
    /// then procedures. Every batch checks for existing objects or uses CREATE OR ALTER, so a
    /// database that already holds some of these objects keeps them and is not altered in shape.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Creates the permission catalogue only when the table is missing. An existing table is
        // left as is, and its columns are not checked. Description, DisplayOrder and IsActive have
        // defaults, so inserts may leave them out.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.Permissions', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.Permissions
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Permissions PRIMARY KEY,
                    Code nvarchar(80) NOT NULL,
                    Name nvarchar(100) NOT NULL,
                    GroupName nvarchar(60) NOT NULL,
                    Description nvarchar(250) NOT NULL CONSTRAINT DF_Permissions_Description DEFAULT '',
                    DisplayOrder int NOT NULL CONSTRAINT DF_Permissions_DisplayOrder DEFAULT 0,
                    IsActive bit NOT NULL CONSTRAINT DF_Permissions_IsActive DEFAULT 1
                );
            END
            """);

        // Roles must exist before StaffUsers and RolePermissions, because both batches below
        // declare foreign keys to dbo.Roles(Id). IsSystem defaults to 0. The seed step sets it to
        // 1 for its roles.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.Roles', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.Roles
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Roles PRIMARY KEY,
                    Code nvarchar(40) NOT NULL,
                    Name nvarchar(80) NOT NULL,
                    Description nvarchar(250) NOT NULL CONSTRAINT DF_Roles_Description DEFAULT '',
                    IsSystem bit NOT NULL CONSTRAINT DF_Roles_IsSystem DEFAULT 0,
                    IsActive bit NOT NULL CONSTRAINT DF_Roles_IsActive DEFAULT 1,
                    CreatedAt datetime2 NOT NULL CONSTRAINT DF_Roles_CreatedAt DEFAULT SYSUTCDATETIME(),
                    UpdatedAt datetime2 NULL
                );
            END
            """);

        // PhoneNumber and Email are NOT NULL with '' defaults, which is why the upsert procedure
        // replaces NULL input with '' before trimming. RoleId has no cascade, so a role cannot be
        // deleted while staff still reference it.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.StaffUsers', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.StaffUsers
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StaffUsers PRIMARY KEY,
                    FullName nvarchar(120) NOT NULL,
                    PhoneNumber nvarchar(20) NOT NULL CONSTRAINT DF_StaffUsers_Phone DEFAULT '',
                    Email nvarchar(120) NOT NULL CONSTRAINT DF_StaffUsers_Email DEFAULT '',
                    PinHash varbinary(32) NULL,
                    RoleId int NOT NULL,
                    IsActive bit NOT NULL CONSTRAINT DF_StaffUsers_IsActive DEFAULT 1,
                    CreatedAt datetime2 NOT NULL CONSTRAINT DF_StaffUsers_CreatedAt DEFAULT SYSUTCDATETIME(),
                    UpdatedAt datetime2 NULL,
                    CONSTRAINT FK_StaffUsers_Roles_RoleId FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id)
                );
            END
            """);

        // Links roles to permissions. Deleting a role cascades to its links, but deleting a
        // permission that is still linked is blocked by the foreign key. Only rows with IsAllowed
        // = 1 are reported by the role procedures.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.RolePermissions', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.RolePermissions
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_RolePermissions PRIMARY KEY,
                    RoleId int NOT NULL,
                    PermissionId int NOT NULL,
                    IsAllowed bit NOT NULL CONSTRAINT DF_RolePermissions_IsAllowed DEFAULT 1,
                    CONSTRAINT FK_RolePermissions_Roles_RoleId FOREIGN KEY (RoleId) REFERENCES dbo.Roles(Id) ON DELETE CASCADE,
                    CONSTRAINT FK_RolePermissions_Permissions_PermissionId FOREIGN KEY (PermissionId) REFERENCES dbo.Permissions(Id)
                );
            END
            """);

        // Links staff to outlets. Rows cascade away when their staff user is deleted. dbo.Outlets
        // is not created here, so it must already exist for the foreign key to compile.
        migrationBuilder.Sql("""
            IF OBJECT_ID('dbo.StaffUserOutlets', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.StaffUserOutlets
                (
                    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StaffUserOutlets PRIMARY KEY,
                    StaffUserId int NOT NULL,
                    OutletId int NOT NULL,
                    CONSTRAINT FK_StaffUserOutlets_StaffUsers_StaffUserId FOREIGN KEY (StaffUserId) REFERENCES dbo.StaffUsers(Id) ON DELETE CASCADE,
                    CONSTRAINT FK_StaffUserOutlets_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
                );
            END
            """);

        // Each index is created only if no index of that name exists on its table. The unique
        // indexes on Permissions.Code and Roles.Code make the MERGE matches and code joins below
        // resolve to at most one row. The unique indexes on the two link tables back the NOT
        // EXISTS guards against duplicate pairs. The phone and email indexes are filtered to
        // non-empty values and are not unique, so several users may share a number or an address.
        migrationBuilder.Sql("""
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Permissions_Code' AND object_id = OBJECT_ID('dbo.Permissions'))
                CREATE UNIQUE INDEX IX_Permissions_Code ON dbo.Permissions(Code);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Permissions_GroupName_DisplayOrder' AND object_id = OBJECT_ID('dbo.Permissions'))
                CREATE INDEX IX_Permissions_GroupName_DisplayOrder ON dbo.Permissions(GroupName, DisplayOrder);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Roles_Code' AND object_id = OBJECT_ID('dbo.Roles'))
                CREATE UNIQUE INDEX IX_Roles_Code ON dbo.Roles(Code);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_RolePermissions_RoleId_PermissionId' AND object_id = OBJECT_ID('dbo.RolePermissions'))
                CREATE UNIQUE INDEX IX_RolePermissions_RoleId_PermissionId ON dbo.RolePermissions(RoleId, PermissionId);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_RoleId' AND object_id = OBJECT_ID('dbo.StaffUsers'))
                CREATE INDEX IX_StaffUsers_RoleId ON dbo.StaffUsers(RoleId);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_PhoneNumber' AND object_id = OBJECT_ID('dbo.StaffUsers'))
                CREATE INDEX IX_StaffUsers_PhoneNumber ON dbo.StaffUsers(PhoneNumber) WHERE PhoneNumber <> '';
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_Email' AND object_id = OBJECT_ID('dbo.StaffUsers'))
                CREATE INDEX IX_StaffUsers_Email ON dbo.StaffUsers(Email) WHERE Email <> '';
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUserOutlets_StaffUserId_OutletId' AND object_id = OBJECT_ID('dbo.StaffUserOutlets'))
                CREATE UNIQUE INDEX IX_StaffUserOutlets_StaffUserId_OutletId ON dbo.StaffUserOutlets(StaffUserId, OutletId);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUserOutlets_OutletId' AND object_id = OBJECT_ID('dbo.StaffUserOutlets'))
                CREATE INDEX IX_StaffUserOutlets_OutletId ON dbo.StaffUserOutlets(OutletId);
            """);

        // Seeds reference data idempotently. MERGE on Code inserts missing permissions and roles,
        // and on a match refreshes their text and sets IsActive (and IsSystem for roles) back to
        // 1. Each role's permission list is split on commas, trimmed and joined to dbo.Permissions
        // by code, so an unknown code adds no link. For example, CASHIER gets five links and
        // KITCHEN gets one. Only missing role-permission pairs are inserted, and existing links
        // are never removed by this step.
        migrationBuilder.Sql("""
            DECLARE @SeedPermissions TABLE (Code nvarchar(80), Name nvarchar(100), GroupName nvarchar(60), Description nvarchar(250), DisplayOrder int);
            INSERT INTO @SeedPermissions VALUES
            ('pos.open', 'Open POS', 'POS', 'Open the POS billing screen.', 10),
            ('pos.bill.create', 'Create bill', 'POS', 'Add items and create active bills.', 20),
            ('pos.bill.hold', 'Hold or park bill', 'POS', 'Hold, restore, and park customer bills.', 30),
            ('pos.bill.discount', 'Apply discount', 'Billing', 'Apply item or bill level discount.', 40),
            ('pos.bill.void', 'Void or clear bill', 'Billing', 'Void, clear, or cancel a running bill.', 50),
            ('pos.payment.collect', 'Collect payment', 'Billing', 'Collect cash, card, wallet, due, or split payments.', 60),
            ('tables.open', 'Open table orders', 'Tables', 'Open dine-in tables and create table orders.', 70),
            ('tables.move', 'Move or merge table', 'Tables', 'Move, merge, or split dine-in tables.', 80),
            ('kot.manage', 'Manage KOT', 'Kitchen', 'Send, reprint, or cancel KOT items.', 90),
            ('reports.view', 'View reports', 'Reports', 'View sales and operational reports.', 100),
            ('masters.manage', 'Manage masters', 'Admin', 'Manage outlets, catalogs, products, categories, taxes, and settings.', 110),
            ('users.manage', 'Manage users and roles', 'Admin', 'Create staff, roles, permissions, and approval rules.', 120);

            MERGE dbo.Permissions AS target
            USING @SeedPermissions AS source ON target.Code = source.Code
            WHEN MATCHED THEN UPDATE SET
                Name = source.Name,
                GroupName = source.GroupName,
                Description = source.Description,
                DisplayOrder = source.DisplayOrder,
                IsActive = 1
            WHEN NOT MATCHED THEN
                INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
                VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

            DECLARE @SeedRoles TABLE (Code nvarchar(40), Name nvarchar(80), Description nvarchar(250), PermissionCodes nvarchar(max));
            INSERT INTO @SeedRoles VALUES
            ('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.payment.collect,tables.open,tables.move,kot.manage,reports.view,masters.manage,users.manage'),
            ('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, and approval access.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.payment.collect,tables.open,tables.move,kot.manage,reports.view'),
            ('CASHIER', 'Cashier', 'Counter billing and payment collection.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open'),
            ('KITCHEN', 'Kitchen', 'Kitchen display and KOT handling.', 'kot.manage'),
            ('DELIVERY', 'Delivery Staff', 'Delivery order handling.', 'pos.open,pos.bill.create'),
            ('INVENTORY', 'Inventory Staff', 'Product and stock management.', 'masters.manage,reports.view');

            MERGE dbo.Roles AS target
            USING @SeedRoles AS source ON target.Code = source.Code
            WHEN MATCHED THEN UPDATE SET
                Name = source.Name,
                Description = source.Description,
                IsSystem = 1,
                IsActive = 1
            WHEN NOT MATCHED THEN
                INSERT (Code, Name, Description, IsSystem, IsActive)
                VALUES (source.Code, source.Name, source.Description, 1, 1);

            INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
            SELECT r.Id, p.Id, 1
            FROM @SeedRoles sr
            INNER JOIN dbo.Roles r ON r.Code = sr.Code
            CROSS APPLY STRING_SPLIT(sr.PermissionCodes, ',') split
            INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value))
            WHERE NOT EXISTS (
                SELECT 1
                FROM dbo.RolePermissions existing
                WHERE existing.RoleId = r.Id AND existing.PermissionId = p.Id
            );
            """);

        // Returns only active permissions, grouped by GroupName and then ordered by DisplayOrder.
        // Name breaks ties between equal orders.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetPermissions
            AS
            BEGIN
                SET NOCOUNT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    SELECT Id, Code, Name, GroupName, Description, DisplayOrder, IsActive
                    FROM dbo.Permissions
                    WHERE IsActive = 1
                    ORDER BY GroupName, DisplayOrder, Name;
                END TRY
                BEGIN CATCH
                    THROW;
                END CATCH
            END
            """);

        // Lists every role, active or not, with its user count and allowed permission codes. The
        // LEFT JOIN keeps roles with no staff, and COUNT(DISTINCT su.Id) ignores the NULL row, so
        // those roles report 0. The permission codes are joined in DisplayOrder, for example
        // "pos.open,pos.bill.create". A role with no allowed links gets '' through ISNULL. System
        // roles are listed first, then by name.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetRoles
            AS
            BEGIN
                SET NOCOUNT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    SELECT r.Id,
                           r.Code,
                           r.Name,
                           r.Description,
                           r.IsSystem,
                           r.IsActive,
                           COUNT(DISTINCT su.Id) AS UserCount,
                           ISNULL(STUFF((
                                SELECT ',' + p.Code
                                FROM dbo.RolePermissions rp
                                INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                                WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1
                                ORDER BY p.DisplayOrder
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
                    FROM dbo.Roles r
                    LEFT JOIN dbo.StaffUsers su ON su.RoleId = r.Id
                    GROUP BY r.Id, r.Code, r.Name, r.Description, r.IsSystem, r.IsActive
                    ORDER BY r.IsSystem DESC, r.Name;
                END TRY
                BEGIN CATCH
                    THROW;
                END CATCH
            END
            """);

        // Inserts (@Id = 0) or updates a role and syncs its permissions to the given code list.
        // Codes are trimmed, blanks are dropped and repeats are merged, so '
        // reports.view,,reports.view' becomes one code. Role codes are stored trimmed and
        // upper-cased: ' mgr2 ' becomes 'MGR2'. A clash with the unique code index raises an
        // error, which is rolled back and rethrown. New roles always get IsSystem = 0, and updates
        // never touch IsSystem. Links whose code is not in the list are deleted, so an empty
        // @PermissionCodes removes all of the role's permissions. Unknown codes are ignored by the
        // inner join. The final SELECT runs after COMMIT and has the same columns as the role list
        // procedure.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertRole
                @Id int,
                @Code nvarchar(40),
                @Name nvarchar(80),
                @Description nvarchar(250),
                @IsActive bit,
                @PermissionCodes nvarchar(max)
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    DECLARE @RoleId int = @Id;
                    DECLARE @Permissions TABLE (Code nvarchar(80) NOT NULL PRIMARY KEY);

                    INSERT INTO @Permissions (Code)
                    SELECT DISTINCT LTRIM(RTRIM(value))
                    FROM STRING_SPLIT(ISNULL(@PermissionCodes, ''), ',')
                    WHERE LTRIM(RTRIM(value)) <> '';

                    IF @RoleId = 0
                    BEGIN
                        INSERT INTO dbo.Roles (Code, Name, Description, IsSystem, IsActive)
                        VALUES (UPPER(LTRIM(RTRIM(@Code))), LTRIM(RTRIM(@Name)), LTRIM(RTRIM(@Description)), 0, @IsActive);
                        SET @RoleId = SCOPE_IDENTITY();
                    END
                    ELSE
                    BEGIN
                        UPDATE dbo.Roles
                        SET Code = UPPER(LTRIM(RTRIM(@Code))),
                            Name = LTRIM(RTRIM(@Name)),
                            Description = LTRIM(RTRIM(@Description)),
                            IsActive = @IsActive,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @RoleId;
                    END

                    DELETE rp
                    FROM dbo.RolePermissions rp
                    WHERE rp.RoleId = @RoleId
                      AND NOT EXISTS (
                            SELECT 1
                            FROM @Permissions selected
                            INNER JOIN dbo.Permissions p ON p.Code = selected.Code
                            WHERE p.Id = rp.PermissionId
                      );

                    INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
                    SELECT @RoleId, p.Id, 1
                    FROM @Permissions selected
                    INNER JOIN dbo.Permissions p ON p.Code = selected.Code
                    WHERE NOT EXISTS (
                        SELECT 1 FROM dbo.RolePermissions existing
                        WHERE existing.RoleId = @RoleId AND existing.PermissionId = p.Id
                    );

                    COMMIT TRANSACTION;

                    SELECT r.Id,
                           r.Code,
                           r.Name,
                           r.Description,
                           r.IsSystem,
                           r.IsActive,
                           COUNT(DISTINCT su.Id) AS UserCount,
                           ISNULL(STUFF((
                                SELECT ',' + p.Code
                                FROM dbo.RolePermissions rp
                                INNER JOIN dbo.Permissions p ON p.Id = rp.PermissionId
                                WHERE rp.RoleId = r.Id AND rp.IsAllowed = 1
                                ORDER BY p.DisplayOrder
                                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS PermissionCodes
                    FROM dbo.Roles r
                    LEFT JOIN dbo.StaffUsers su ON su.RoleId = r.Id
                    WHERE r.Id = @RoleId
                    GROUP BY r.Id, r.Code, r.Name, r.Description, r.IsSystem, r.IsActive;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);

        // Installs the staff list procedure from the shared constant, so this migration and
        // anything else using the constant run identical text.
        migrationBuilder.Sql(GetStaffUsersProcedure);

        // Runs last because the procedure reads dbo.StaffUserOutlets, dbo.Outlets and dbo.Roles,
        // all of which must exist by now.
        migrationBuilder.Sql(UpsertStaffUserProcedure);
    }

    /// <summary>
    /// Reverses Up. The procedures are dropped first because they refer to the tables. Link tables
    /// are dropped before the tables they point to, so no foreign key blocks a drop. IF EXISTS lets
    /// each statement succeed when its object is already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The staff procedures go first, ahead of the tables they read and write.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertStaffUser;");
        // Dropped the same way as the upsert procedure above.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetStaffUsers;");
        // The role procedures come next, in the same order as the staff ones: upsert first, then
        // list.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertRole;");
        // This procedure only reads dbo.Roles, dbo.RolePermissions, dbo.Permissions and
        // dbo.StaffUsers, so no other object depends on it.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetRoles;");
        // The last procedure to go. Dropping it leaves only the five tables.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetPermissions;");
        // Must go before dbo.StaffUsers, because its foreign key references that table.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.StaffUserOutlets;");
        // Must go before dbo.Roles, because StaffUsers holds the foreign key to Roles.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.StaffUsers;");
        // Must go before both dbo.Roles and dbo.Permissions, because its two foreign keys
        // reference them.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.RolePermissions;");
        // Safe to drop only now that StaffUsers and RolePermissions, which both reference it, are
        // gone.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.Roles;");
        // Dropped last, once RolePermissions, the only table here that references it, has been
        // removed.
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.Permissions;");
    }
}
