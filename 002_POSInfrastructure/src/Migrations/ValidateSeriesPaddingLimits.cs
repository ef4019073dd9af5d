/*
 * Redefines the procedure that issues the next invoice or KOT number for an outlet, so that it
 * rejects a number with more digits than the configured padding. The counter is read under UPDLOCK
 * and HOLDLOCK and incremented inside one transaction, so concurrent callers for the same outlet
 * receive distinct numbers. Down reinstalls a body that returns such numbers unpadded instead of
 * rejecting them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260627143000_ValidateSeriesPaddingLimits")]
    public class ValidateSeriesPaddingLimits : Migration
    {
        internal const string GetNextSeriesNumberProcedure = @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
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
            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE IF UPPER(@SeriesType) = N'INVOICE'
        BEGIN
            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE
        BEGIN
            THROW 51006, 'Unsupported series type.', 1;
        END

        SET @GeneratedNumber = CONCAT(@Prefix, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;";

        /// <summary>
        /// Up only swaps the procedure definition; no table data is touched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The procedure text comes from the constant above.
            migrationBuilder.Sql(GetNextSeriesNumberProcedure);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This body has no padding check. It converts @NextNumber after the UPDATE, still
            // using the value read before the increment, and returns numbers longer than the
            // padding whole. For example, padding 4 with 12345 gives KOT-12345, and the counter
            // still advances.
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
            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1, UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE IF UPPER(@SeriesType) = N'INVOICE'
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
    }
}
