/*
 * Installs a stored procedure that claims one queued print job. In one transaction it moves the
 * row from Queued to Printing, adds one to Attempts, records the bridge name and then returns the
 * row. When no queued row matches, it commits and returns no result set, so a caller that reads
 * nothing knows the job was already claimed or was not found.
 */
namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260705173000_AddPrintJobClaimProcedure")]
public class AddPrintJobClaimProcedure : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The Status check in the UPDATE filter lets only one caller claim a job. A blank or
        // whitespace-only bridge name becomes "Print Bridge", and a null tenant id matches jobs of
        // any tenant.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_PrintJobs_Claim
    @ClientTenantId INT = NULL,
    @Id INT,
    @BridgeName NVARCHAR(120) = N''
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Now DATETIME2 = SYSUTCDATETIME();
        SET @BridgeName = COALESCE(NULLIF(LTRIM(RTRIM(@BridgeName)), N''), N'Print Bridge');

        UPDATE dbo.PrintJobs WITH (UPDLOCK, ROWLOCK)
        SET Status = N'Printing',
            Message = CONCAT(N'Claimed by ', @BridgeName, N'.'),
            Attempts = Attempts + 1,
            UpdatedAt = @Now
        WHERE Id = @Id
          AND Status = N'Queued'
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        IF @@ROWCOUNT = 0
        BEGIN
            COMMIT TRANSACTION;
            RETURN;
        END

        SELECT Id, OutletId, PrintRouteId, PrintType, Title, HtmlContent, TextContent,
               ReferenceNumber, TableCode, Token, Status, Message, DispatchTarget,
               Copies, Attempts, CreatedAt, UpdatedAt, PrintedAt, FailedAt
        FROM dbo.PrintJobs
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <summary>
    /// Reverting drops only the procedure and leaves PrintJobs rows unchanged.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_PrintJobs_Claim;");
    }
}
