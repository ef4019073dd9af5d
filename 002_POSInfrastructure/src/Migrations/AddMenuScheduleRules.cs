/*
 * Adds three schedule text columns to dbo.Menus, a day list plus start and end times, and rewrites
 * the two owner-admin menu procedures to read and write them. Up adds the columns, each guarded so
 * it is skipped if already present, and then replaces the listing and insert-or-update procedures.
 * Down first restores procedures that name none of the schedule columns and then drops the
 * columns, each with its default constraint. The procedure text Up installs here is the same text
 * that AddMenuPriority.Down puts back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The id string sorts before the one on AddMenuPriority, so EF Core applies this migration first,
/// and the procedures that migration installs rely on these columns.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260504150000_AddMenuScheduleRules")]
public class AddMenuScheduleRules : Migration
{
    /// <summary>
    /// The columns are added before the procedures because creating a procedure that names a
    /// missing column of an existing table fails.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The three IF blocks run as one command. Each column is NOT NULL with an empty-string
        // default, so existing menus get empty text rather than NULL, and so does any insert that
        // omits the column. The lengths, 60 for the day list and 5 for each time, match the
        // procedure parameters.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.Menus', 'ActiveDaysCsv') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveDaysCsv nvarchar(60) NOT NULL CONSTRAINT DF_Menus_ActiveDaysCsv DEFAULT N'';

IF COL_LENGTH('dbo.Menus', 'ActiveStartTime') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveStartTime nvarchar(5) NOT NULL CONSTRAINT DF_Menus_ActiveStartTime DEFAULT N'';

IF COL_LENGTH('dbo.Menus', 'ActiveEndTime') IS NULL
    ALTER TABLE dbo.Menus ADD ActiveEndTime nvarchar(5) NOT NULL CONSTRAINT DF_Menus_ActiveEndTime DEFAULT N'';", suppressTransaction: false);

        // Adds the schedule columns to the listing, wrapped in ISNULL so callers get empty text
        // instead of NULL. GROUP BY must list every non-aggregated selected column, so the three
        // new columns appear there too. Rows are ordered by ServiceMode, then Name.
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
        // The schedule parameters default to NULL, so callers that don't send them still work.
        // NULL and padded input are both stored as trimmed text: '  Mon,Tue ' becomes 'Mon,Tue',
        // and NULL becomes empty. The update overwrites all three schedule columns every time, so
        // leaving them out on an update clears an existing schedule. The new row's id comes from
        // SCOPE_IDENTITY, which ignores identities generated by triggers in other scopes.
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

    /// <summary>
    /// Both procedures are rewritten without the schedule columns first, so by the time the columns
    /// are dropped, neither procedure installed here refers to them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Restores the listing without ActiveDaysCsv, ActiveStartTime and ActiveEndTime in either
        // the SELECT or the GROUP BY.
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
        // Restores the upsert without the three schedule parameters; a caller still sending them
        // gets an unknown-parameter error. An insert still sets CreatedAt and UpdatedAt to the
        // same UTC time, and an update refreshes only UpdatedAt.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertMenu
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
        // SQL Server won't drop a column while a default constraint is bound to it, so each
        // DF_Menus_ constraint is dropped before its column. The COL_LENGTH guards skip any column
        // that is already gone, and the columns are removed in the reverse of the order Up added
        // them.
        migrationBuilder.Sql(@"IF COL_LENGTH('dbo.Menus', 'ActiveEndTime') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveEndTime;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveEndTime;
END

IF COL_LENGTH('dbo.Menus', 'ActiveStartTime') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveStartTime;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveStartTime;
END

IF COL_LENGTH('dbo.Menus', 'ActiveDaysCsv') IS NOT NULL
BEGIN
    ALTER TABLE dbo.Menus DROP CONSTRAINT DF_Menus_ActiveDaysCsv;
    ALTER TABLE dbo.Menus DROP COLUMN ActiveDaysCsv;
END");
    }
}
