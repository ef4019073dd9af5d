/*
 * Replaces the procedure that hands out invoice and KOT numbers so it only works from an existing,
 * active settings row for the outlet, and accepts only 'KOT' or 'INVOICE'. A missing or inactive
 * row raises 51005 instead of a row being created, and any other series type raises 51006.
 * Counting and formatting are unchanged: the current value is returned zero-padded after the
 * prefix, and the stored counter is advanced inside the same transaction. Down reinstalls the
 * previous behaviour, which creates a missing row and treats unknown types as invoices. Both
 * versions rely on the unique OutletId index that the hardening migration creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Binds the migration to PosDbContext, and the id sets where EF places it in the migration
    /// sequence.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627134500_RequireConfiguredSeriesForGeneratedNumbers")]
    public class RequireConfiguredSeriesForGeneratedNumbers : Migration
    {
        /// <summary>
        /// Swaps the procedure body only, without touching any table or index.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The active-row existence check runs under UPDLOCK and HOLDLOCK, so the row stays
            // locked from the check through the increment. Series types are compared after UPPER,
            // so 'invoice' and 'Invoice' both match INVOICE. A value such as 'Bill' throws 51006
            // inside TRY, and the CATCH rolls back the open transaction before rethrowing. The
            // result is selected after COMMIT, so a caller only receives a number whose increment
            // has been committed. For example, with NextInvoiceNumber 42, padding 6 and prefix
            // INV, it returns INV-000042 and stores 43.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
    @OutletId INT,
    @SeriesType NVARCHAR(20),
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51002, 'Outlet was not found for this client.', 1;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1)
            THROW 51005, 'Active invoice and KOT series settings were not found for this outlet.', 1;

        DECLARE
            @Prefix NVARCHAR(12),
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT
                @Prefix = KotPrefix,
                @NextNumber = NextKotNumber,
                @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE IF UPPER(@SeriesType) = N'INVOICE'
        BEGIN
            SELECT
                @Prefix = InvoicePrefix,
                @NextNumber = NextInvoiceNumber,
                @Padding = InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE
        BEGIN
            THROW 51006, 'Unsupported series type.', 1;
        END

        SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
        SET @GeneratedNumber = CONCAT(@Prefix, '-', CASE
            WHEN LEN(@Digits) >= @Padding THEN @Digits
            ELSE RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding)
        END);

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;");
        }

        /// <summary>
        /// Restores the procedure body installed by the hardening migration and leaves the schema
        /// as it is.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This version inserts a tenant-and-outlet-only row when none exists, and its final
            // ELSE sends any non-KOT type, including unknown ones, to the invoice counter.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
    @OutletId INT,
    @SeriesType NVARCHAR(20),
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51002, 'Outlet was not found for this client.', 1;

        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId)) WHERE OutletId = @OutletId)
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId)
            SELECT ClientTenantId, Id
            FROM dbo.Outlets
            WHERE Id = @OutletId;
        END

        DECLARE
            @Prefix NVARCHAR(12),
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1, UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE
        BEGIN
            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = NextInvoiceNumber + 1, UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END

        SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
        SET @GeneratedNumber = CONCAT(@Prefix, '-', CASE
            WHEN LEN(@Digits) >= @Padding THEN @Digits
            ELSE RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding)
        END);

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;");
        }
    }
}
