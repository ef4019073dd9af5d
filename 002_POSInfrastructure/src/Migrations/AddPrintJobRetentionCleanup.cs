/*
 * Rewrites the print-job status procedure so that marking a job Printed also blanks HtmlContent
 * and TextContent. It blanks that content once on rows that are already Printed, and adds a
 * procedure that deletes finished jobs past their retention window in batches. Both procedures
 * wrap their work in a transaction with XACT_ABORT ON and a CATCH block that rolls back and
 * rethrows, so a failure leaves no partial change. A NULL tenant or outlet parameter widens the
 * scope instead of narrowing it. Down drops the purge procedure and restores the status procedure
 * without the content clearing.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Purges HtmlContent and TextContent from already-printed jobs and adds a purge SP.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
    [Migration("20260706161000_AddPrintJobRetentionCleanup")]
    public class AddPrintJobRetentionCleanup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Updated spUpdateStatus: purge HtmlContent + TextContent when Status = 'Printed'
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_UpdateStatus
    @ClientTenantId INT = NULL,
    @Id INT,
    @Status NVARCHAR(40),
    @Message NVARCHAR(500) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Status = LTRIM(RTRIM(ISNULL(@Status, N'')));

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.PrintJobs
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
        )
        BEGIN
            THROW 51000, 'Print job was not found.', 1;
        END

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();

        UPDATE dbo.PrintJobs
        SET Status = @Status,
            Message = LTRIM(RTRIM(ISNULL(@Message, N''))),
            Attempts = Attempts + CASE WHEN @Status IN (N'Printing', N'Failed') THEN 1 ELSE 0 END,
            UpdatedAt = @Now,
            PrintedAt = CASE WHEN @Status = N'Printed' THEN @Now ELSE PrintedAt END,
            FailedAt = CASE WHEN @Status = N'Failed' THEN @Now ELSE FailedAt END,
            HtmlContent = CASE WHEN @Status = N'Printed' THEN N'' ELSE HtmlContent END,
            TextContent = CASE WHEN @Status = N'Printed' THEN N'' ELSE TextContent END
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
        FROM dbo.PrintJobs
        WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

            // 2. One-time purge: clear content from already-Printed jobs
            migrationBuilder.Sql(@"UPDATE dbo.PrintJobs
SET HtmlContent = N'',
    TextContent = N''
WHERE Status = N'Printed'
  AND (NULLIF(HtmlContent, N'') IS NOT NULL OR NULLIF(TextContent, N'') IS NOT NULL);");

            // 3. New SP: purge print jobs by retention policy
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_Purge
    @ClientTenantId INT = NULL,
    @OutletId INT = NULL,
    @PrintedRetentionHours INT = 24,
    @FailedRetentionDays INT = 7,
    @MaxRows INT = 5000
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @PrintedRetentionHours = CASE
            WHEN @PrintedRetentionHours < 1 THEN 24
            WHEN @PrintedRetentionHours > 720 THEN 720
            ELSE @PrintedRetentionHours
        END;
        SET @FailedRetentionDays = CASE
            WHEN @FailedRetentionDays < 1 THEN 7
            WHEN @FailedRetentionDays > 90 THEN 90
            ELSE @FailedRetentionDays
        END;
        SET @MaxRows = CASE
            WHEN @MaxRows < 1 THEN 5000
            WHEN @MaxRows > 50000 THEN 50000
            ELSE @MaxRows
        END;

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();
        DECLARE @Deleted TABLE (Id INT NOT NULL);

        DELETE TOP (@MaxRows) pj
            OUTPUT DELETED.Id INTO @Deleted
        FROM dbo.PrintJobs pj
        WHERE (@ClientTenantId IS NULL OR pj.ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR pj.OutletId = @OutletId)
          AND (
                (pj.Status IN (N'Printed', N'Browser Preview', N'Browser Fallback')
                    AND pj.UpdatedAt < DATEADD(HOUR, -@PrintedRetentionHours, @Now))
                OR (pj.Status = N'Failed'
                    AND COALESCE(pj.FailedAt, pj.UpdatedAt, pj.CreatedAt) < DATEADD(DAY, -@FailedRetentionDays, @Now))
              );

        SELECT COUNT(1) AS DeletedRows FROM @Deleted;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        /// <summary>
        /// Drops the purge procedure first, then puts back the earlier status procedure, which sets
        /// status, message, attempts and timestamps but leaves the content columns alone. Content
        /// that Up already blanked stays blank, because nothing here restores it. Error 51000 on a
        /// missing job and the returned row shape are the same in both versions.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DROP PROCEDURE IF EXISTS lets this step succeed even when the purge procedure is
            // already gone.
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Purge;");

            // Revert spUpdateStatus to remove the HtmlContent/TextContent purge logic
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_UpdateStatus
    @ClientTenantId INT = NULL,
    @Id INT,
    @Status NVARCHAR(40),
    @Message NVARCHAR(500) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.PrintJobs
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
        )
        BEGIN
            THROW 51000, 'Print job was not found.', 1;
        END

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();

        UPDATE dbo.PrintJobs
        SET Status = LTRIM(RTRIM(@Status)),
            Message = LTRIM(RTRIM(@Message)),
            Attempts = Attempts + CASE WHEN @Status IN ('Printing', 'Failed') THEN 1 ELSE 0 END,
            UpdatedAt = @Now,
            PrintedAt = CASE WHEN @Status = 'Printed' THEN @Now ELSE PrintedAt END,
            FailedAt = CASE WHEN @Status = 'Failed' THEN @Now ELSE FailedAt END
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
        FROM dbo.PrintJobs
        WHERE Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }
    }
}
