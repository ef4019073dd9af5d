using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Adds client-scoped setup columns and robust owner-admin database helpers.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260501103000_AddTenantScopeToOwnerSetup")]
public class AddTenantScopeToOwnerSetup : Migration
{
    private const string StaffProjection = @"
            su.Id, su.FullName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
            CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
            CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
            ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                 FROM dbo.StaffUserOutlets suo
                 INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                 WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                 ORDER BY suo.OutletId
                 FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
            ISNULL(STUFF((SELECT ', ' + o.Name + ' (' + o.Code + ')'
                 FROM dbo.StaffUserOutlets suo
                 INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                 WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                 ORDER BY o.Name
                 FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, ''), '') AS OutletNames
        ";

    internal const string GetStaffUsersProcedure = $@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetStaffUsers
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT {StaffProjection}
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        WHERE @ClientTenantId IS NULL OR su.ClientTenantId = @ClientTenantId
        ORDER BY su.IsActive DESC, su.FullName;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END";

    internal const string UpsertStaffUserProcedure = @"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertStaffUser
    @Id int,
    @FullName nvarchar(120),
    @PhoneNumber nvarchar(20),
    @Email nvarchar(120),
    @Password nvarchar(120) = NULL,
    @Pin nvarchar(12) = NULL,
    @RoleId int,
    @IsActive bit,
    @OutletIds nvarchar(max),
    @ClientTenantId int = NULL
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
        FROM STRING_SPLIT(ISNULL(@OutletIds, ''), ',') AS split
        INNER JOIN dbo.Outlets o ON o.Id = TRY_CONVERT(int, split.value)
        WHERE TRY_CONVERT(int, split.value) IS NOT NULL
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @StaffUserId = 0
        BEGIN
            INSERT INTO dbo.StaffUsers (FullName, PhoneNumber, Email, PasswordHash, PinHash, RoleId, IsActive, ClientTenantId)
            VALUES (LTRIM(RTRIM(@FullName)), LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))), LTRIM(RTRIM(ISNULL(@Email, ''))),
                    CASE WHEN @CleanPassword IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                    CASE WHEN @CleanPin IS NULL THEN NULL ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                    @RoleId, @IsActive, @ClientTenantId);
            SET @StaffUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.StaffUsers
            SET FullName = LTRIM(RTRIM(@FullName)), PhoneNumber = LTRIM(RTRIM(ISNULL(@PhoneNumber, ''))), Email = LTRIM(RTRIM(ISNULL(@Email, ''))),
                PasswordHash = CASE WHEN @CleanPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPassword)) END,
                PinHash = CASE WHEN @CleanPin IS NULL THEN PinHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanPin)) END,
                RoleId = @RoleId, IsActive = @IsActive, ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId), UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @StaffUserId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51014, 'Staff user was not found for this client.', 1;
        END

        DELETE suo
        FROM dbo.StaffUserOutlets suo
        WHERE suo.StaffUserId = @StaffUserId
          AND NOT EXISTS (SELECT 1 FROM @Outlets selected WHERE selected.OutletId = suo.OutletId);

        INSERT INTO dbo.StaffUserOutlets (StaffUserId, OutletId)
        SELECT @StaffUserId, selected.OutletId
        FROM @Outlets selected
        WHERE NOT EXISTS (SELECT 1 FROM dbo.StaffUserOutlets existing WHERE existing.StaffUserId = @StaffUserId AND existing.OutletId = selected.OutletId);

        COMMIT TRANSACTION;

        SELECT su.Id, su.FullName, su.PhoneNumber, su.Email, su.RoleId, r.Name AS RoleName, su.IsActive,
               CAST(CASE WHEN su.PinHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPin,
               CAST(CASE WHEN su.PasswordHash IS NULL THEN 0 ELSE 1 END AS bit) AS HasPassword,
               ISNULL(STUFF((SELECT ',' + CONVERT(nvarchar(20), suo.OutletId)
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    ORDER BY suo.OutletId
                    FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''), '') AS OutletIds,
               ISNULL(STUFF((SELECT ', ' + o.Name + ' (' + o.Code + ')'
                    FROM dbo.StaffUserOutlets suo
                    INNER JOIN dbo.Outlets o ON o.Id = suo.OutletId
                    WHERE suo.StaffUserId = su.Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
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
END";

    internal const string LoginProcedure = @"
CREATE OR ALTER PROCEDURE dbo.usp_Auth_Login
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
            SELECT CAST(0 AS bit) AS IsSuccess, CAST('Invalid user name or password.' AS nvarchar(250)) AS Message,
                   CAST(NULL AS datetime2) AS ExpiresAt, CAST(NULL AS int) AS UserId, CAST(NULL AS int) AS StaffUserId,
                   CAST(NULL AS int) AS ClientTenantId, CAST('' AS nvarchar(80)) AS UserName, CAST('' AS nvarchar(120)) AS DisplayName,
                   CAST('' AS nvarchar(40)) AS RoleCode, CAST('' AS nvarchar(80)) AS RoleName, CAST('' AS nvarchar(40)) AS UserType,
                   CAST('' AS nvarchar(max)) AS OutletIds, CAST('' AS nvarchar(max)) AS PermissionCodes;
            RETURN;
        END

        INSERT INTO dbo.AuthSessions (TokenHash, AuthUserId, StaffUserId, ExpiresAt)
        VALUES (@SessionTokenHash, @AuthUserId, @StaffUserId, @ExpiresAt);

        COMMIT TRANSACTION;

        IF @AuthUserId IS NOT NULL
        BEGIN
            SELECT CAST(1 AS bit) AS IsSuccess, CAST('Login successful.' AS nvarchar(250)) AS Message, @ExpiresAt AS ExpiresAt,
                   au.Id AS UserId, CAST(NULL AS int) AS StaffUserId, au.ClientTenantId, au.UserName, au.DisplayName,
                   au.RoleCode, au.RoleName, au.UserType, CAST('' AS nvarchar(max)) AS OutletIds,
                   CAST('*' AS nvarchar(max)) AS PermissionCodes
            FROM dbo.AuthUsers au
            WHERE au.Id = @AuthUserId;
            RETURN;
        END

        SELECT CAST(1 AS bit) AS IsSuccess, CAST('Login successful.' AS nvarchar(250)) AS Message, @ExpiresAt AS ExpiresAt,
               su.Id AS UserId, su.Id AS StaffUserId, su.ClientTenantId,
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
        WHERE su.Id = @StaffUserId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END";

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Outlets', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.Outlets ADD ClientTenantId int NULL;
IF COL_LENGTH('dbo.StaffUsers', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.StaffUsers ADD ClientTenantId int NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Outlets_ClientTenantId' AND object_id = OBJECT_ID('dbo.Outlets'))
    CREATE INDEX IX_Outlets_ClientTenantId ON dbo.Outlets(ClientTenantId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_StaffUsers_ClientTenantId' AND object_id = OBJECT_ID('dbo.StaffUsers'))
    CREATE INDEX IX_StaffUsers_ClientTenantId ON dbo.StaffUsers(ClientTenantId);");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id, o.Code, o.Name, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.Code, o.Name, o.City, o.State, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @City nvarchar(80),
    @State nvarchar(80),
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, City, State, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @City, @State, @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                City = @City,
                State = @State,
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id, o.Code, o.Name, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.Code, o.Name, o.City, o.State, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetDiningTables
    @OutletId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT dt.Id, dt.OutletId, dt.Code, dt.Section, dt.IsActive,
               CASE dt.Status WHEN 1 THEN 'Running' WHEN 2 THEN 'Running KOT' WHEN 3 THEN 'Printed' WHEN 4 THEN 'Paid' ELSE 'Blank' END AS Status
        FROM dbo.DiningTables dt
        INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
        WHERE dt.OutletId = @OutletId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        ORDER BY dt.Section, dt.Code;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertDiningTable
    @Id int,
    @OutletId int,
    @Code nvarchar(20) = NULL,
    @Section nvarchar(60),
    @TableCount int = 1,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        SET @Section = LTRIM(RTRIM(@Section));
        SET @TableCount = CASE WHEN ISNULL(@TableCount, 0) <= 0 THEN 1 ELSE @TableCount END;

        IF @Id = 0
        BEGIN
            DECLARE @CreatedIds TABLE (Id int NOT NULL);
            DECLARE @Index int = 1;
            DECLARE @NextNumber int = ISNULL((
                SELECT MAX(TRY_CONVERT(int, REPLACE(Code, @Section + '-', '')))
                FROM dbo.DiningTables
                WHERE OutletId = @OutletId AND Section = @Section AND Code LIKE @Section + '-%'
            ), 0) + 1;

            WHILE @Index <= @TableCount
            BEGIN
                DECLARE @GeneratedCode nvarchar(max) = CONCAT(@Section, '-', @NextNumber);
                WHILE EXISTS (SELECT 1 FROM dbo.DiningTables WHERE Code = @GeneratedCode)
                BEGIN
                    SET @NextNumber += 1;
                    SET @GeneratedCode = CONCAT(@Section, '-', @NextNumber);
                END

                INSERT INTO dbo.DiningTables (OutletId, Code, Section, Status, IsActive, CreatedAt, UpdatedAt)
                OUTPUT INSERTED.Id INTO @CreatedIds
                VALUES (@OutletId, @GeneratedCode, @Section, 0, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());

                SET @NextNumber += 1;
                SET @Index += 1;
            END
            SELECT TOP (1) @Id = Id FROM @CreatedIds ORDER BY Id;
        END
        ELSE
        BEGIN
            UPDATE dt
            SET OutletId = @OutletId, Section = @Section, IsActive = @IsActive, UpdatedAt = SYSUTCDATETIME()
            FROM dbo.DiningTables dt
            INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
            WHERE dt.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51012, 'Table was not found for this client.', 1;
        END

        SELECT dt.Id, dt.OutletId, dt.Code, dt.Section, dt.IsActive,
               CASE dt.Status WHEN 1 THEN 'Running' WHEN 2 THEN 'Running KOT' WHEN 3 THEN 'Printed' WHEN 4 THEN 'Paid' ELSE 'Blank' END AS Status
        FROM dbo.DiningTables dt
        WHERE dt.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteDiningTable
    @Id int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF EXISTS (SELECT 1 FROM dbo.TableOrders WHERE DiningTableId = @Id)
            THROW 51001, 'This table already has order history and cannot be deleted.', 1;

        DELETE dt
        FROM dbo.DiningTables dt
        INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId
        WHERE dt.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @@ROWCOUNT = 0
            THROW 51012, 'Table was not found for this client.', 1;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
    @OutletId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive
        ORDER BY m.ServiceMode, m.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
    @Id int,
    @OutletId int,
    @Name nvarchar(140),
    @ServiceMode nvarchar(30),
    @ActiveFrom datetime2 = NULL,
    @ActiveTo datetime2 = NULL,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, IsActive, CreatedAt, UpdatedAt)
            VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE m
            SET OutletId = @OutletId, Name = @Name, ServiceMode = @ServiceMode, ActiveFrom = @ActiveFrom, ActiveTo = @ActiveTo, IsActive = @IsActive, UpdatedAt = SYSUTCDATETIME()
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51013, 'Catalog was not found for this client.', 1;
        END

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.Id = @Id
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteMenu
    @Id int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DELETE m
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        IF @@ROWCOUNT = 0
            THROW 51013, 'Catalog was not found for this client.', 1;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenuAssignments
    @MenuId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        )
            THROW 51013, 'Catalog was not found for this client.', 1;

        SELECT mc.Id, mc.CategoryId, c.Name AS CategoryName, mc.DisplayOrder, mc.IsActive
        FROM dbo.MenuCategories mc
        INNER JOIN dbo.Categories c ON c.Id = mc.CategoryId
        WHERE mc.MenuId = @MenuId
        ORDER BY mc.DisplayOrder, c.Name;

        SELECT mp.Id, mp.ProductId, p.Name AS ProductName, c.Name AS CategoryName, p.SellingPrice, mp.PriceOverride, mp.DisplayOrder, mp.IsAvailable
        FROM dbo.MenuProducts mp
        INNER JOIN dbo.Products p ON p.Id = mp.ProductId
        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
        WHERE mp.MenuId = @MenuId
        ORDER BY mp.DisplayOrder, p.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveMenuAssignments
    @MenuId int,
    @CategoryIds nvarchar(max),
    @ProductIds nvarchar(max),
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        )
            THROW 51013, 'Catalog was not found for this client.', 1;

        DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
        DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

        INSERT INTO @Categories (CategoryId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',')
        WHERE TRY_CONVERT(int, value) IS NOT NULL;

        INSERT INTO @Products (ProductId)
        SELECT DISTINCT TRY_CONVERT(int, value)
        FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',')
        WHERE TRY_CONVERT(int, value) IS NOT NULL;

        DELETE FROM dbo.MenuCategories WHERE MenuId = @MenuId;
        DELETE FROM dbo.MenuProducts WHERE MenuId = @MenuId;

        INSERT INTO dbo.MenuCategories (MenuId, CategoryId, DisplayOrder, IsActive)
        SELECT @MenuId, CategoryId, ROW_NUMBER() OVER (ORDER BY CategoryId), 1
        FROM @Categories;

        INSERT INTO dbo.MenuProducts (MenuId, ProductId, PriceOverride, DisplayOrder, IsAvailable)
        SELECT @MenuId, ProductId, NULL, ROW_NUMBER() OVER (ORDER BY ProductId), 1
        FROM @Products;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(GetStaffUsersProcedure);

        migrationBuilder.Sql(UpsertStaffUserProcedure);

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteStaffUser
    @Id int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.StaffUsers WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51014, 'Staff user was not found for this client.', 1;

        DELETE FROM dbo.AuthSessions WHERE StaffUserId = @Id;
        DELETE FROM dbo.StaffUserOutlets WHERE StaffUserId = @Id;
        DELETE FROM dbo.StaffUsers WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        migrationBuilder.Sql(LoginProcedure);

        migrationBuilder.Sql(@"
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
END");

        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetDashboard
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
            ISNULL(SUM(i.GrandTotal), 0) AS TotalSales,
            ISNULL(SUM(CASE WHEN i.ServiceMode = 'Dine In' THEN i.GrandTotal ELSE 0 END), 0) AS DineInSales,
            ISNULL(SUM(CASE WHEN i.ServiceMode = 'Delivery' THEN i.GrandTotal ELSE 0 END), 0) AS DeliverySales,
            ISNULL(SUM(CASE WHEN i.ServiceMode IN ('Take Away', 'Pick Up') THEN i.GrandTotal ELSE 0 END), 0) AS TakeAwaySales,
            COUNT(i.Id) AS TotalOrders,
            ISNULL(SUM(CASE WHEN i.ServiceMode = 'Dine In' THEN 1 ELSE 0 END), 0) AS DineInOrders,
            ISNULL(SUM(CASE WHEN i.ServiceMode = 'Delivery' THEN 1 ELSE 0 END), 0) AS DeliveryOrders,
            ISNULL(SUM(CASE WHEN i.ServiceMode IN ('Take Away', 'Pick Up') THEN 1 ELSE 0 END), 0) AS TakeAwayOrders,
            (SELECT COUNT(*) FROM dbo.Outlets WHERE IsActive = 1 AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)) AS ActiveOutlets,
            (SELECT COUNT(*) FROM dbo.DiningTables dt INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId WHERE dt.IsActive = 1 AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)) AS ActiveTables,
            (SELECT COUNT(*) FROM dbo.DiningTables dt INNER JOIN dbo.Outlets o ON o.Id = dt.OutletId WHERE dt.Status IN (1,2,3) AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)) AS RunningTables,
            ISNULL(SUM(i.Tax), 0) AS Taxes,
            ISNULL(SUM(i.Discount), 0) AS Discounts
        FROM dbo.Invoices i
        WHERE @ClientTenantId IS NULL
           OR EXISTS (SELECT 1 FROM dbo.Outlets o WHERE o.Id = i.OutletId AND o.ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
