/*
 * Adds an integer Priority to menus and rebuilds the two owner-admin menu procedures so that they
 * read, store and sort by it. Up first adds the column, then replaces the listing procedure and
 * the insert-or-update procedure. Each procedure goes in its own Sql call because a CREATE OR
 * ALTER PROCEDURE must be the only statement in its batch. Down puts back the procedure bodies
 * that AddMenuScheduleRules.Up installs, which have no Priority, and leaves the column and its
 * default constraint in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core finds this migration through these attributes. It belongs to PosDbContext, and the id
/// string is written to the migrations history table and sorted on to decide the order in which
/// migrations are applied.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260505093000_AddMenuPriority")]
public class AddMenuPriority : Migration
{
    /// <summary>
    /// The column must exist before the procedures are created. SQL Server checks the column names
    /// of an existing table when it compiles a procedure, so a procedure naming m.Priority would
    /// fail against a table that lacks it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL only when the column is absent, so rerunning this step on a
        // database that already has Priority does nothing. Adding the column as NOT NULL with a
        // named default of 100 fills every existing menu row with 100, the same value the
        // procedures use for a missing priority.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.Menus', 'Priority') IS NULL
    ALTER TABLE dbo.Menus ADD Priority int NOT NULL CONSTRAINT DF_Menus_Priority DEFAULT 100;", suppressTransaction: false);

        // Lists one outlet's menus, optionally limited to a tenant; a NULL @ClientTenantId skips
        // the tenant test. COUNT(DISTINCT) is needed because joining both categories and products
        // multiplies rows: 3 active categories and 4 available products give 12 joined rows, but
        // counts of 3 and 4. Because of the LEFT JOINs, a menu with neither still appears, with
        // zero counts. Rows sort by priority ascending, so 10 comes before 100, and ties are
        // broken by ServiceMode, then Name.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
    @OutletId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               ISNULL(m.Priority, 100) AS Priority,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive
        ORDER BY ISNULL(m.Priority, 100), m.ServiceMode, m.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Inserts when @Id is 0, otherwise updates, and either way returns the saved menu in the
        // same shape as the listing. The target outlet is checked first (51011). The update joins
        // on the row's current OutletId, so its tenant test covers the outlet the menu leaves,
        // while the first check covers the one it moves to; if no row matches, it raises 51013.
        // Priority is normalised: NULL, 0 or -5 become 100, and 7 stays 7. With XACT_ABORT and the
        // CATCH block, any error, these THROWs included, rolls the write back before it is
        // rethrown.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
    @Id int,
    @OutletId int,
    @Name nvarchar(140),
    @ServiceMode nvarchar(30),
    @ActiveFrom datetime2 = NULL,
    @ActiveTo datetime2 = NULL,
    @ActiveDaysCsv nvarchar(60) = NULL,
    @ActiveStartTime nvarchar(5) = NULL,
    @ActiveEndTime nvarchar(5) = NULL,
    @Priority int = 100,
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

        DECLARE @CleanDays nvarchar(60) = ISNULL(LTRIM(RTRIM(@ActiveDaysCsv)), N'');
        DECLARE @CleanStart nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveStartTime)), N'');
        DECLARE @CleanEnd nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveEndTime)), N'');
        DECLARE @CleanPriority int = CASE WHEN ISNULL(@Priority, 0) <= 0 THEN 100 ELSE @Priority END;

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, ActiveDaysCsv, ActiveStartTime, ActiveEndTime, Priority, IsActive, CreatedAt, UpdatedAt)
            VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @CleanDays, @CleanStart, @CleanEnd, @CleanPriority, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE m
            SET OutletId = @OutletId,
                Name = @Name,
                ServiceMode = @ServiceMode,
                ActiveFrom = @ActiveFrom,
                ActiveTo = @ActiveTo,
                ActiveDaysCsv = @CleanDays,
                ActiveStartTime = @CleanStart,
                ActiveEndTime = @CleanEnd,
                Priority = @CleanPriority,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51013, 'Catalog was not found for this client.', 1;
        END

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               ISNULL(m.Priority, 100) AS Priority,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.Id = @Id
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <summary>
    /// Reverts only the procedures. Priority and DF_Menus_Priority remain on dbo.Menus, and rows
    /// inserted afterwards get 100 from the default because the restored insert no longer names the
    /// column.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Same listing without the Priority column, ordered by ServiceMode and then Name alone; a
        // caller reading Priority from this result set will not find it.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
    @OutletId int,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.OutletId = @OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.IsActive
        ORDER BY m.ServiceMode, m.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Removes the @Priority parameter, so a caller still passing it gets an unknown-parameter
        // error from SQL Server. Otherwise the insert, the update and the tenant checks behave as
        // in Up.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
    @Id int,
    @OutletId int,
    @Name nvarchar(140),
    @ServiceMode nvarchar(30),
    @ActiveFrom datetime2 = NULL,
    @ActiveTo datetime2 = NULL,
    @ActiveDaysCsv nvarchar(60) = NULL,
    @ActiveStartTime nvarchar(5) = NULL,
    @ActiveEndTime nvarchar(5) = NULL,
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

        DECLARE @CleanDays nvarchar(60) = ISNULL(LTRIM(RTRIM(@ActiveDaysCsv)), N'');
        DECLARE @CleanStart nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveStartTime)), N'');
        DECLARE @CleanEnd nvarchar(5) = ISNULL(LTRIM(RTRIM(@ActiveEndTime)), N'');

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Menus (OutletId, Name, ServiceMode, ActiveFrom, ActiveTo, ActiveDaysCsv, ActiveStartTime, ActiveEndTime, IsActive, CreatedAt, UpdatedAt)
            VALUES (@OutletId, @Name, @ServiceMode, @ActiveFrom, @ActiveTo, @CleanDays, @CleanStart, @CleanEnd, @IsActive, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE m
            SET OutletId = @OutletId,
                Name = @Name,
                ServiceMode = @ServiceMode,
                ActiveFrom = @ActiveFrom,
                ActiveTo = @ActiveTo,
                ActiveDaysCsv = @CleanDays,
                ActiveStartTime = @CleanStart,
                ActiveEndTime = @CleanEnd,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @Id AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51013, 'Catalog was not found for this client.', 1;
        END

        SELECT m.Id, m.OutletId, o.Name AS OutletName, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
               ISNULL(m.ActiveDaysCsv, '') AS ActiveDaysCsv,
               ISNULL(m.ActiveStartTime, '') AS ActiveStartTime,
               ISNULL(m.ActiveEndTime, '') AS ActiveEndTime,
               m.IsActive,
               COUNT(DISTINCT mc.Id) AS CategoryCount, COUNT(DISTINCT mp.Id) AS ProductCount
        FROM dbo.Menus m
        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
        LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id AND mc.IsActive = 1
        LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id AND mp.IsAvailable = 1
        WHERE m.Id = @Id
        GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo, m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }
}
