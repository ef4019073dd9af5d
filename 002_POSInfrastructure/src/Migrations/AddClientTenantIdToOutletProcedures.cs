/*
 * Redefines the two outlet stored procedures so that each returns the outlet's ClientTenantId
 * alongside the other columns. Down puts back the definitions that leave that column out of the
 * result. Both procedures are written with CREATE OR ALTER, so applying either direction replaces
 * whatever definition exists without a separate DROP. The reader procedure filters by tenant only
 * when a tenant is passed. The upsert procedure inserts or tenant-guarded updates a row and then
 * returns that row in the same shape as the reader.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute ties this migration to PosDbContext, and EF Core applies migrations in
/// the sort order of the id string.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260506120000_AddClientTenantIdToOutletProcedures")]
public class AddClientTenantIdToOutletProcedures : Migration
{
    /// <summary>
    /// Each Sql call runs as its own batch, which CREATE PROCEDURE needs because it must be the
    /// first statement in a batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // LEFT JOIN keeps outlets that have no dining tables, and COUNT(dt.Id) ignores the NULLs,
        // so such an outlet reports TableCount 0 instead of vanishing. Every non-aggregated
        // column, including the new ClientTenantId, has to appear in GROUP BY or the procedure
        // fails to compile. A NULL @ClientTenantId returns outlets of every tenant. NULL Country
        // is reported as India and NULL City or State as an empty string. With XACT_ABORT on, any
        // error lands in CATCH, which rolls back and rethrows the original error.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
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
            END
            """);

        // Inputs are trimmed, and a NULL Country becomes India. @Id = 0 inserts a row and takes
        // the new id from SCOPE_IDENTITY; any other id updates. The update matches only rows of
        // the given tenant, and COALESCE keeps the stored tenant when none is passed. @@ROWCOUNT
        // has to be read right after the UPDATE. For example, with @Id 7 and @ClientTenantId 3
        // against an outlet owned by tenant 5, no row matches, error 51010 is thrown, and CATCH
        // rolls the transaction back. The closing SELECT returns the single written row, with its
        // table count, in the same shape as the reader.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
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
            END
            """);
    }

    /// <summary>
    /// Reverts both procedures to return sets that omit ClientTenantId. The tenant filter and the
    /// insert and update logic stay the same, so only callers that read that column are affected.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The tenant filter still applies even though the tenant column is no longer returned, and
        // the GROUP BY list shrinks to match the SELECT.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
                @ClientTenantId int = NULL
            AS
            BEGIN
                SET NOCOUNT ON;
                SET XACT_ABORT ON;
                SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
                           o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
                    FROM dbo.Outlets o
                    LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
                    WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
                    GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
                    ORDER BY o.Name;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);

        // Same trimming, insert-or-update branch and 51010 not-found error as in Up; only the
        // returned columns differ.
        migrationBuilder.Sql("""
            CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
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

                    SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
                           o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
                    FROM dbo.Outlets o
                    LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
                    WHERE o.Id = @Id
                    GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH
            END
            """);
    }
}
