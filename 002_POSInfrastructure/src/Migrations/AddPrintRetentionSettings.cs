/*
 * Stores print-retention settings at three levels: one row per outlet, one default per tenant and
 * a single global default. The Get procedure takes the tenant from the outlet when none is passed,
 * picks the most specific stored row, and falls back to fixed values (24 hours, 7 days, 5000 rows,
 * cleanup on) when none applies. Save resolves the tenant the same way, checks the outlet, and
 * clamps the numbers to the same upper limits the purge procedure enforces. It then inserts or
 * updates the row for that exact level and returns the result by calling Get.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the PrintRetentionSettings table and its stored procedures.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
    [Migration("20260706163500_AddPrintRetentionSettings")]
    public class AddPrintRetentionSettings : Migration
    {
        /// <summary>
        /// Creates the table and its indexes before the procedures, and Get before Save, since Save
        /// ends by executing Get.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each step is guarded by an existence check, so running it again changes nothing.
            // Each filtered unique index covers one level: outlet rows are keyed by tenant and
            // outlet, tenant defaults by tenant, and global rows by OutletId, which is always NULL
            // there. SQL Server treats NULL keys as equal in a unique index, so only one global
            // row can exist.
            migrationBuilder.Sql(@"IF OBJECT_ID('dbo.PrintRetentionSettings', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PrintRetentionSettings
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintRetentionSettings PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NULL,
        PrintedRetentionHours int NOT NULL CONSTRAINT DF_PrintRetentionSettings_PrintedRetentionHours DEFAULT 24,
        FailedRetentionDays int NOT NULL CONSTRAINT DF_PrintRetentionSettings_FailedRetentionDays DEFAULT 7,
        MaxRows int NOT NULL CONSTRAINT DF_PrintRetentionSettings_MaxRows DEFAULT 5000,
        AutoCleanupEnabled bit NOT NULL CONSTRAINT DF_PrintRetentionSettings_AutoCleanupEnabled DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_PrintRetentionSettings_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_PrintRetentionSettings_UpdatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_PrintRetentionSettings_ClientTenants_ClientTenantId FOREIGN KEY (ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_PrintRetentionSettings_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_ClientOutlet' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
    CREATE UNIQUE INDEX UX_PrintRetentionSettings_ClientOutlet
        ON dbo.PrintRetentionSettings(ClientTenantId, OutletId)
        WHERE ClientTenantId IS NOT NULL AND OutletId IS NOT NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_ClientDefault' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
    CREATE UNIQUE INDEX UX_PrintRetentionSettings_ClientDefault
        ON dbo.PrintRetentionSettings(ClientTenantId)
        WHERE ClientTenantId IS NOT NULL AND OutletId IS NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_PrintRetentionSettings_GlobalDefault' AND object_id = OBJECT_ID(N'dbo.PrintRetentionSettings'))
    CREATE UNIQUE INDEX UX_PrintRetentionSettings_GlobalDefault
        ON dbo.PrintRetentionSettings(OutletId)
        WHERE ClientTenantId IS NULL AND OutletId IS NULL;");

            // If no tenant is passed, it is taken from the outlet, and an unknown outlet leaves it
            // NULL. The candidates are the outlet's row (within the tenant when that is known) and
            // the tenant's default row, or the global row when the tenant is NULL; with a known
            // tenant, the global row is not considered. The outlet row sorts first, then higher
            // Id, so for outlet 5 of tenant 2, with both a tenant-2 default and an outlet-5 row,
            // the outlet row wins. A tenant default reports the requested OutletId. When nothing
            // matches, @@ROWCOUNT is 0 and the fixed defaults come back with Id 0.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_PrintRetentionSettings_Get
    @ClientTenantId int = NULL,
    @OutletId int = NULL
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @EffectiveClientTenantId int = @ClientTenantId;
    IF @EffectiveClientTenantId IS NULL AND @OutletId IS NOT NULL
    BEGIN
        SELECT @EffectiveClientTenantId = ClientTenantId
        FROM dbo.Outlets
        WHERE Id = @OutletId;
    END

    ;WITH Candidate AS
    (
        SELECT TOP (1)
            prs.Id,
            prs.OutletId,
            COALESCE(o.Name, N'') AS OutletName,
            prs.PrintedRetentionHours,
            prs.FailedRetentionDays,
            prs.MaxRows,
            prs.AutoCleanupEnabled,
            prs.UpdatedAt,
            CASE WHEN @OutletId IS NOT NULL AND prs.OutletId = @OutletId THEN 0 ELSE 1 END AS SortOrder
        FROM dbo.PrintRetentionSettings prs
        LEFT JOIN dbo.Outlets o ON o.Id = prs.OutletId
        WHERE
            (
                @OutletId IS NOT NULL
                AND prs.OutletId = @OutletId
                AND (@EffectiveClientTenantId IS NULL OR prs.ClientTenantId = @EffectiveClientTenantId)
            )
            OR
            (
                prs.OutletId IS NULL
                AND
                (
                    (@EffectiveClientTenantId IS NULL AND prs.ClientTenantId IS NULL)
                    OR prs.ClientTenantId = @EffectiveClientTenantId
                )
            )
        ORDER BY CASE WHEN @OutletId IS NOT NULL AND prs.OutletId = @OutletId THEN 0 ELSE 1 END, prs.Id DESC
    )
    SELECT
        Id,
        COALESCE(OutletId, @OutletId) AS OutletId,
        OutletName,
        PrintedRetentionHours,
        FailedRetentionDays,
        MaxRows,
        AutoCleanupEnabled,
        UpdatedAt
    FROM Candidate;

    IF @@ROWCOUNT = 0
    BEGIN
        SELECT
            0 AS Id,
            @OutletId AS OutletId,
            COALESCE((SELECT Name FROM dbo.Outlets WHERE Id = @OutletId), N'') AS OutletName,
            24 AS PrintedRetentionHours,
            7 AS FailedRetentionDays,
            5000 AS MaxRows,
            CAST(1 AS bit) AS AutoCleanupEnabled,
            SYSUTCDATETIME() AS UpdatedAt;
    END
END");

            // After the tenant is resolved, an outlet that does not exist or belongs to another
            // tenant raises error 51000. Values below 1 clamp to 1, not to the defaults as in the
            // purge procedure, so hours 0 becomes 1, 1000 becomes 720, and MaxRows 60000 becomes
            // 50000. The lookup matches the exact level, with NULL matching NULL, so saving a
            // tenant default never overwrites an outlet row. A new row takes CreatedAt and
            // UpdatedAt from the column defaults, while an existing row gets UpdatedAt refreshed.
            // The final Get returns the saved values in the same shape as a read.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_PrintRetentionSettings_Save
    @ClientTenantId int = NULL,
    @OutletId int = NULL,
    @PrintedRetentionHours int = 24,
    @FailedRetentionDays int = 7,
    @MaxRows int = 5000,
    @AutoCleanupEnabled bit = 1
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @EffectiveClientTenantId int = @ClientTenantId;
    IF @EffectiveClientTenantId IS NULL AND @OutletId IS NOT NULL
    BEGIN
        SELECT @EffectiveClientTenantId = ClientTenantId
        FROM dbo.Outlets
        WHERE Id = @OutletId;
    END

    IF @OutletId IS NOT NULL
       AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@EffectiveClientTenantId IS NULL OR ClientTenantId = @EffectiveClientTenantId))
    BEGIN
        THROW 51000, 'Outlet is not available for this print retention setting.', 1;
    END

    SET @PrintedRetentionHours = CASE WHEN @PrintedRetentionHours < 1 THEN 1 WHEN @PrintedRetentionHours > 720 THEN 720 ELSE @PrintedRetentionHours END;
    SET @FailedRetentionDays = CASE WHEN @FailedRetentionDays < 1 THEN 1 WHEN @FailedRetentionDays > 90 THEN 90 ELSE @FailedRetentionDays END;
    SET @MaxRows = CASE WHEN @MaxRows < 1 THEN 1 WHEN @MaxRows > 50000 THEN 50000 ELSE @MaxRows END;

    DECLARE @Id int;
    SELECT TOP (1) @Id = Id
    FROM dbo.PrintRetentionSettings
    WHERE
        (
            (@OutletId IS NULL AND OutletId IS NULL)
            OR OutletId = @OutletId
        )
        AND
        (
            (@EffectiveClientTenantId IS NULL AND ClientTenantId IS NULL)
            OR ClientTenantId = @EffectiveClientTenantId
        );

    IF @Id IS NULL
    BEGIN
        INSERT INTO dbo.PrintRetentionSettings
            (ClientTenantId, OutletId, PrintedRetentionHours, FailedRetentionDays, MaxRows, AutoCleanupEnabled)
        VALUES
            (@EffectiveClientTenantId, @OutletId, @PrintedRetentionHours, @FailedRetentionDays, @MaxRows, @AutoCleanupEnabled);
    END
    ELSE
    BEGIN
        UPDATE dbo.PrintRetentionSettings
        SET PrintedRetentionHours = @PrintedRetentionHours,
            FailedRetentionDays = @FailedRetentionDays,
            MaxRows = @MaxRows,
            AutoCleanupEnabled = @AutoCleanupEnabled,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @Id;
    END

    EXEC dbo.usp_PrintRetentionSettings_Get @EffectiveClientTenantId, @OutletId;
END");
        }

        /// <summary>
        /// Removes both procedures before the table, in the reverse of the order Up creates them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintRetentionSettings_Save;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintRetentionSettings_Get;");
            // Dropping the table discards every stored setting along with its indexes and foreign
            // keys.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.PrintRetentionSettings;");
        }
    }
}
