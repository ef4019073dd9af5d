/*
 * Adds shift-policy settings to each outlet and closer-audit fields to each shift session, then
 * redefines the two owner-admin outlet procedures so they read and write the new outlet columns.
 * Up adds the columns before it alters the procedures, because SQL Server rejects a procedure that
 * names a column missing from an existing table. Down runs in reverse: it puts back the older
 * procedure bodies first and drops the columns after. If the columns went first, the stored
 * procedures would still name them and would fail the next time they run. Both procedure scripts
 * pass false as the second argument, so they run inside the migration's transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The migration ID sorts after the one on AddShiftOwnershipFields, so EF applies that
    /// migration first. The ShiftSessions columns added here then sit beside the Opened* columns it
    /// creates.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260522160000_AddOutletShiftPolicyAndShiftCloseAudit")]
    public class AddOutletShiftPolicyAndShiftCloseAudit : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so every existing outlet gets the empty string. The upsert
            // procedure also stores an empty string when no start time is passed, so existing and
            // new rows without a time hold the same value.
            migrationBuilder.AddColumn<string>(
                name: "ShiftStartTime",
                table: "Outlets",
                type: "nvarchar(5)",
                maxLength: 5,
                nullable: false,
                defaultValue: "");

            // This works the same way as the start time: existing rows get an empty string. The
            // procedures read it back through ISNULL with an empty fallback.
            migrationBuilder.AddColumn<string>(
                name: "ShiftEndTime",
                table: "Outlets",
                type: "nvarchar(5)",
                maxLength: 5,
                nullable: false,
                defaultValue: "");

            // Existing outlets get 30. The upsert uses the same 30 as its parameter default and as
            // its ISNULL fallback, and the read queries use it too, so the figure has to change in
            // all four places at once.
            migrationBuilder.AddColumn<int>(
                name: "ShiftGraceMinutes",
                table: "Outlets",
                type: "int",
                nullable: false,
                defaultValue: 30);

            // This bit column and the next two default to true (1) for existing rows. The
            // procedures fall back to 1 in the same way.
            migrationBuilder.AddColumn<bool>(
                name: "AllowOvernightShift",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "AllowManualShiftOpen",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "AllowManagerCloseOtherUsersShift",
                table: "Outlets",
                type: "bit",
                nullable: false,
                defaultValue: true);

            // This column and the next are nullable ints, so shift sessions that already exist
            // keep NULL here.
            migrationBuilder.AddColumn<int>(
                name: "ClosedByUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ClosedByStaffUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            // Unlike the two id columns, the closer's name is NOT NULL. Existing sessions get an
            // empty string, so a reader cannot tell an unrecorded closer from a blank name.
            migrationBuilder.AddColumn<string>(
                name: "ClosedByName",
                table: "ShiftSessions",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                defaultValue: "");

            // The procedure lists outlets and counts each outlet's dining tables. A NULL
            // @ClientTenantId returns outlets of every tenant; any other value returns only
            // outlets of that tenant. The LEFT JOIN keeps outlets that have no tables, and
            // COUNT(dt.Id) counts only matched rows, so those outlets report TableCount 0. Every
            // column in the select list that is not aggregated must also be in GROUP BY, so each
            // new shift column appears in both. A failure rolls back the open transaction and
            // rethrows the original error.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               ISNULL(o.ShiftStartTime, N'') AS ShiftStartTime,
               ISNULL(o.ShiftEndTime, N'') AS ShiftEndTime,
               ISNULL(o.ShiftGraceMinutes, 30) AS ShiftGraceMinutes,
               ISNULL(o.AllowOvernightShift, 1) AS AllowOvernightShift,
               ISNULL(o.AllowManualShiftOpen, 1) AS AllowManualShiftOpen,
               ISNULL(o.AllowManagerCloseOtherUsersShift, 1) AS AllowManagerCloseOtherUsersShift,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State,
                 o.DefaultCashFloat, o.ShiftStartTime, o.ShiftEndTime, o.ShiftGraceMinutes,
                 o.AllowOvernightShift, o.AllowManualShiftOpen, o.AllowManagerCloseOtherUsersShift, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END", false);

            // An @Id of 0 inserts a new outlet and takes the new key from SCOPE_IDENTITY. Any
            // other @Id updates that row, but only when @ClientTenantId is NULL or matches the
            // row's tenant. When the update changes no row, the procedure raises error 51010, and
            // the CATCH block rolls back and rethrows it. Text inputs are trimmed and NULL becomes
            // a default, so a start time of ' 9:00' is stored as '9:00'. A NULL tenant on update
            // keeps the stored tenant through COALESCE. The procedure finishes by returning the
            // saved outlet in the same shape that usp_OwnerAdmin_GetOutlets returns.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @ShiftStartTime nvarchar(5) = N'',
    @ShiftEndTime nvarchar(5) = N'',
    @ShiftGraceMinutes int = 30,
    @AllowOvernightShift bit = 1,
    @AllowManualShiftOpen bit = 1,
    @AllowManagerCloseOtherUsersShift bit = 1,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));
        DECLARE @CleanShiftStartTime nvarchar(5) = LTRIM(RTRIM(ISNULL(@ShiftStartTime, N'')));
        DECLARE @CleanShiftEndTime nvarchar(5) = LTRIM(RTRIM(ISNULL(@ShiftEndTime, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets
            (
                Code, Name, Country, City, State, DefaultCashFloat,
                ShiftStartTime, ShiftEndTime, ShiftGraceMinutes,
                AllowOvernightShift, AllowManualShiftOpen, AllowManagerCloseOtherUsersShift,
                IsActive, ClientTenantId, CreatedAt, UpdatedAt
            )
            VALUES
            (
                @Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0),
                @CleanShiftStartTime, @CleanShiftEndTime, ISNULL(@ShiftGraceMinutes, 30),
                ISNULL(@AllowOvernightShift, 1), ISNULL(@AllowManualShiftOpen, 1), ISNULL(@AllowManagerCloseOtherUsersShift, 1),
                @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME()
            );
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                ShiftStartTime = @CleanShiftStartTime,
                ShiftEndTime = @CleanShiftEndTime,
                ShiftGraceMinutes = ISNULL(@ShiftGraceMinutes, 30),
                AllowOvernightShift = ISNULL(@AllowOvernightShift, 1),
                AllowManualShiftOpen = ISNULL(@AllowManualShiftOpen, 1),
                AllowManagerCloseOtherUsersShift = ISNULL(@AllowManagerCloseOtherUsersShift, 1),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               ISNULL(o.ShiftStartTime, N'') AS ShiftStartTime,
               ISNULL(o.ShiftEndTime, N'') AS ShiftEndTime,
               ISNULL(o.ShiftGraceMinutes, 30) AS ShiftGraceMinutes,
               ISNULL(o.AllowOvernightShift, 1) AS AllowOvernightShift,
               ISNULL(o.AllowManualShiftOpen, 1) AS AllowManualShiftOpen,
               ISNULL(o.AllowManagerCloseOtherUsersShift, 1) AS AllowManagerCloseOtherUsersShift,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State,
                 o.DefaultCashFloat, o.ShiftStartTime, o.ShiftEndTime, o.ShiftGraceMinutes,
                 o.AllowOvernightShift, o.AllowManualShiftOpen, o.AllowManagerCloseOtherUsersShift, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END", false);
        }

        /// <summary>
        /// The procedures are redefined before any column is dropped. That way, no procedure is
        /// left referring to a column that no longer exists.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This restores the listing procedure without the shift columns. Its select list and
            // GROUP BY again stop at DefaultCashFloat and IsActive.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END", false);

            // This restores the upsert without the shift parameters. Callers that still pass
            // @ShiftStartTime or the other new arguments will get a parameter error from SQL
            // Server after the rollback.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, Country, City, State, DefaultCashFloat, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0), @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id,
               o.ClientTenantId,
               o.Code,
               o.Name,
               ISNULL(o.Country, N'India') AS Country,
               ISNULL(o.City, '') AS City,
               ISNULL(o.State, '') AS State,
               o.DefaultCashFloat,
               o.IsActive,
               COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.ClientTenantId, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END", false);

            // These drops are safe here only because neither restored procedure refers to the six
            // outlet policy columns any more.
            migrationBuilder.DropColumn(name: "AllowManagerCloseOtherUsersShift", table: "Outlets");
            migrationBuilder.DropColumn(name: "AllowManualShiftOpen", table: "Outlets");
            migrationBuilder.DropColumn(name: "AllowOvernightShift", table: "Outlets");
            migrationBuilder.DropColumn(name: "ShiftEndTime", table: "Outlets");
            migrationBuilder.DropColumn(name: "ShiftGraceMinutes", table: "Outlets");
            migrationBuilder.DropColumn(name: "ShiftStartTime", table: "Outlets");

            // Dropping the three closer-audit columns loses every recorded closer for existing
            // shift sessions. Rolling forward again does not bring those values back.
            migrationBuilder.DropColumn(name: "ClosedByName", table: "ShiftSessions");
            migrationBuilder.DropColumn(name: "ClosedByStaffUserId", table: "ShiftSessions");
            migrationBuilder.DropColumn(name: "ClosedByUserId", table: "ShiftSessions");
        }
    }
}
