/*
 * Fills ClientTenantId on invoice series rows that lack it by copying it from the owning outlet.
 * It then redefines the owner-admin settings procedure so that each call repeats that backfill for
 * the requested tenant and filters rows by the outlet's tenant. Down reinstalls a procedure body
 * that only seeds missing rows and filters on the series row's own ClientTenantId. The data
 * backfill stays in place after rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260627140500_BackfillInvoiceSeriesTenantScope")]
    public class BackfillInvoiceSeriesTenantScope : Migration
    {
        internal const string GetInvoiceSeriesSettingsProcedure = @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        UPDATE s
        SET ClientTenantId = o.ClientTenantId,
            UpdatedAt = SYSUTCDATETIME()
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE s.ClientTenantId IS NULL
          AND o.ClientTenantId IS NOT NULL
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
        FROM dbo.Outlets o
        WHERE o.IsActive = 1
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, '-', CASE
                WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
            END) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', CASE
                WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
            END) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;";

        /// <summary>
        /// The backfill runs before the procedure is installed, so existing rows already carry a
        /// tenant ID when tenant-filtered calls begin.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This backfill covers all tenants at once. Series rows whose outlet has a null
            // ClientTenantId are skipped and keep a null tenant ID.
            migrationBuilder.Sql(@"UPDATE s
SET ClientTenantId = o.ClientTenantId,
    UpdatedAt = SYSUTCDATETIME()
FROM dbo.InvoiceSeriesSettings s
INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
WHERE s.ClientTenantId IS NULL
  AND o.ClientTenantId IS NOT NULL;");

            // CREATE OR ALTER replaces whatever definition is present.
            migrationBuilder.Sql(GetInvoiceSeriesSettingsProcedure);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This body has no backfill step, and its tenant filter compares s.ClientTenantId.
            // Series rows whose own tenant ID is still null are therefore left out of
            // tenant-scoped results, even when their outlet belongs to the tenant.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
        FROM dbo.Outlets o
        WHERE o.IsActive = 1
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, '-', CASE
                WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
            END) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', CASE
                WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
            END) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE (@ClientTenantId IS NULL OR s.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;");
        }
    }
}
