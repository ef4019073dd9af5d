/*
 * Adds date-based restarting to each outlet's invoice and KOT number series. Up adds two nullable
 * reset-key columns and widens both prefix columns to 24 characters with named defaults. It then
 * installs three stored procedures held as constants: one lists settings with previews, one saves
 * a row, and one hands out the next number. All three build the same reset key from today's date
 * with CONVERT style 112: eight digits (year, month, day) for Daily, six for Monthly, four for
 * Yearly, and NULL for any other frequency. When a series' stored key differs from today's key,
 * its counter starts again at 1. Down reinstalls procedures defined by other migration classes and
 * drops the key columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to PosDbContext. EF orders applied migrations by
/// the Migration id string, so its leading digits decide when this one runs.
/// </summary>
[DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260702191500_DateAwareOutletSeries")]
public class DateAwareOutletSeries : Migration
{
    internal const string GetInvoiceSeriesSettingsProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Today date = CONVERT(date, SYSDATETIME());
        DECLARE @DailyKey nvarchar(12) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @MonthlyKey nvarchar(12) = CONVERT(nvarchar(6), @Today, 112);
        DECLARE @YearlyKey nvarchar(12) = CONVERT(nvarchar(4), YEAR(@Today));

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1, NULL, NULL
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1
                 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1
                 ELSE s.NextInvoiceNumber END AS NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1
                 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1
                 ELSE s.NextKotNumber END AS NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.InvoicePrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END)) >= s.InvoicePadding
                     THEN CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END)
                     ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextInvoiceNumber END), s.InvoicePadding)
                END) AS InvoicePreview,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.KotPrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END)) >= s.KotPadding
                     THEN CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END)
                     ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1 WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1 WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1 ELSE s.NextKotNumber END), s.KotPadding)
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
END
""";

    internal const string UpsertInvoiceSeriesSettingsProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id int,
    @OutletId int,
    @InvoicePrefix NVARCHAR(24),
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(24),
    @NextKotNumber BIGINT,
    @KotPadding INT,
    @ResetFrequency NVARCHAR(20),
    @IsActive BIT,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Today date = CONVERT(date, SYSDATETIME());
        DECLARE @ResetKey nvarchar(12) = CASE @ResetFrequency
            WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112)
            WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112)
            WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today))
            ELSE NULL
        END;

        SET @InvoicePrefix = NULLIF(LTRIM(RTRIM(@InvoicePrefix)), '');
        SET @KotPrefix = NULLIF(LTRIM(RTRIM(@KotPrefix)), '');
        SET @InvoicePrefix = COALESCE(@InvoicePrefix, 'INV');
        SET @KotPrefix = COALESCE(@KotPrefix, 'KOT');
        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            SELECT @Id = Id FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId;

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                InvoicePrefix = @InvoicePrefix,
                NextInvoiceNumber = @NextInvoiceNumber,
                InvoicePadding = @InvoicePadding,
                KotPrefix = @KotPrefix,
                NextKotNumber = @NextKotNumber,
                KotPadding = @KotPadding,
                ResetFrequency = @ResetFrequency,
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)),
                LastInvoiceResetKey = @ResetKey,
                LastKotResetKey = @ResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings
                (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive, @ResetKey, @ResetKey);

            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END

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
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.InvoicePrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding
                     THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber)
                     ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)
                END) AS InvoicePreview,
            CONCAT(
                REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(s.KotPrefix,
                    '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
                    '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
                    '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
                    '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
                    '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
                    '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
                    '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
                    '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2)),
                '-',
                CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding
                     THEN CONVERT(NVARCHAR(20), s.NextKotNumber)
                     ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)
                END) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// Throws 51002 for an outlet outside the tenant, 51005 when the outlet has no active row, and
    /// 51006 for any series type other than KOT or INVOICE, compared case-insensitively. The chosen
    /// series is read under UPDLOCK, HOLDLOCK and ROWLOCK, so concurrent callers for one outlet
    /// queue on the row and cannot receive the same number. The counter restarts at 1 only when
    /// both keys are non-null and differ. A NULL stored key never triggers a restart, but it is
    /// then overwritten with today's key.
    /// </summary>
    internal const string GetNextSeriesNumberProcedure = """
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetNextSeriesNumber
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
            @Prefix NVARCHAR(24),
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40),
            @ResetFrequency NVARCHAR(20),
            @StoredResetKey NVARCHAR(12),
            @CurrentResetKey NVARCHAR(12),
            @Today date = CONVERT(date, SYSDATETIME());

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT @Prefix = KotPrefix, @NextNumber = NextKotNumber, @Padding = KotPadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112) WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NOT NULL AND @StoredResetKey <> @CurrentResetKey)
                SET @NextNumber = 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = @NextNumber + 1,
                LastKotResetKey = @CurrentResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE IF UPPER(@SeriesType) = N'INVOICE'
        BEGIN
            SELECT @Prefix = InvoicePrefix, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN CONVERT(nvarchar(8), @Today, 112) WHEN 'Monthly' THEN CONVERT(nvarchar(6), @Today, 112) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NOT NULL AND @StoredResetKey <> @CurrentResetKey)
                SET @NextNumber = 1;

            SET @Digits = CONVERT(NVARCHAR(20), @NextNumber);
            IF LEN(@Digits) > @Padding
                THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = @NextNumber + 1,
                LastInvoiceResetKey = @CurrentResetKey,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId AND IsActive = 1;
        END
        ELSE
        BEGIN
            THROW 51006, 'Unsupported series type.', 1;
        END

        SET @Prefix = REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(@Prefix,
            '{YYYYMMDD}', CONVERT(nvarchar(8), @Today, 112)),
            '{YYMMDD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 6)),
            '{YYYYMM}', CONVERT(nvarchar(6), @Today, 112)),
            '{YYMM}', RIGHT(CONVERT(nvarchar(6), @Today, 112), 4)),
            '{YYYY}', CONVERT(nvarchar(4), YEAR(@Today))),
            '{YY}', RIGHT(CONVERT(nvarchar(4), YEAR(@Today)), 2)),
            '{MMDD}', SUBSTRING(CONVERT(nvarchar(8), @Today, 112), 5, 4)),
            '{DD}', RIGHT(CONVERT(nvarchar(8), @Today, 112), 2));

        SET @GeneratedNumber = CONCAT(@Prefix, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));
        IF LEN(@GeneratedNumber) > 32
            THROW 51008, 'Generated series number exceeds the maximum allowed length.', 1;

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""";

    /// <summary>
    /// The key columns are added before any procedure is created, because all three procedures read
    /// or write LastInvoiceResetKey and LastKotResetKey, and SQL Server rejects a procedure naming
    /// a column that does not exist on an existing table. Each procedure gets its own Sql call
    /// because CREATE PROCEDURE must be the only statement in its batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL only when the column is absent, so running this again on a
        // database that already has the columns skips each ADD. The new columns are nullable, so
        // existing rows get NULL. The procedures treat NULL as no reset recorded yet, so those
        // rows keep counting until a save or a generated number writes a key.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastInvoiceResetKey') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD LastInvoiceResetKey NVARCHAR(12) NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastKotResetKey') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD LastKotResetKey NVARCHAR(12) NULL;
""", suppressTransaction: false);

        // The current default on each prefix column may have any name, so it is looked up in
        // sys.default_constraints and dropped with dynamic SQL before ALTER COLUMN, which cannot
        // change a column that a default is bound to. The column becomes NVARCHAR(24) NOT NULL,
        // which fails if any row holds a NULL prefix. The default is then re-added under a fixed
        // name. @DefaultConstraintName is reset to NULL before the second lookup because a SELECT
        // assignment that matches no row leaves the variable unchanged, which would re-drop the
        // first name.
        migrationBuilder.Sql("""
DECLARE @DefaultConstraintName sysname;
SELECT @DefaultConstraintName = dc.name
FROM sys.default_constraints dc
INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'InvoicePrefix';
IF @DefaultConstraintName IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');
ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN InvoicePrefix NVARCHAR(24) NOT NULL;
ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_InvoicePrefix DEFAULT('INV') FOR InvoicePrefix;

SET @DefaultConstraintName = NULL;
SELECT @DefaultConstraintName = dc.name
FROM sys.default_constraints dc
INNER JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'KotPrefix';
IF @DefaultConstraintName IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');
ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN KotPrefix NVARCHAR(24) NOT NULL;
ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_KotPrefix DEFAULT('KOT') FOR KotPrefix;
""", suppressTransaction: false);

        // CREATE OR ALTER replaces an existing procedure in place, so permissions already granted
        // on it are kept. None of the three procedures calls another, so their order among
        // themselves does not matter.
        migrationBuilder.Sql(GetInvoiceSeriesSettingsProcedure, suppressTransaction: false);

        migrationBuilder.Sql(UpsertInvoiceSeriesSettingsProcedure, suppressTransaction: false);

        // The generator's table hints name the index UX_InvoiceSeriesSettings_OutletId, so calls
        // to it fail if no index with that name exists on InvoiceSeriesSettings.
        migrationBuilder.Sql(GetNextSeriesNumberProcedure, suppressTransaction: false);
    }

    /// <summary>
    /// Down restores the procedures Up replaced and removes the two key columns. The 24-character
    /// prefix columns stay as Up left them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each restore reuses the procedure text held as an internal constant by another migration
        // class, so Down installs exactly what that class defines.
        migrationBuilder.Sql(BackfillInvoiceSeriesTenantScope.GetInvoiceSeriesSettingsProcedure);
        migrationBuilder.Sql(HardenInvoiceKotSeriesNumbers.UpsertInvoiceSeriesSettingsProcedure);
        migrationBuilder.Sql(ValidateSeriesPaddingLimits.GetNextSeriesNumberProcedure);
        // Runs after the procedures are restored. The COL_LENGTH checks let Down succeed when the
        // columns are already gone. Dropping the columns discards every stored reset key, so
        // reapplying Up starts all series with NULL keys again.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastInvoiceResetKey') IS NOT NULL
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN LastInvoiceResetKey;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'LastKotResetKey') IS NOT NULL
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN LastKotResetKey;
""", suppressTransaction: false);
    }
}
