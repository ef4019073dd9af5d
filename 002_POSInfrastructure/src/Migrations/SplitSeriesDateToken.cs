/*
 * Migrates each outlet's invoice and KOT numbering from date placeholders embedded in the prefix
 * text to separate date-token columns, and replaces the three stored procedures that read, save
 * and issue series numbers. Up adds the two token columns and then moves any placeholder found in
 * the existing prefixes into them. It then redefines the procedures so that a number is built from
 * its prefix, an optional date part rendered from the token, and a zero-padded counter. Down
 * restores the earlier procedure bodies from DateAwareOutletSeries before dropping the columns,
 * because the new procedures read those columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable       
namespace POS.Infrastructure.Migrations;
/// <summary>
/// The DbContext and Migration attributes tie this class to PosDbContext and give it its migration
/// id, and EF Core orders migrations by that id. Every Sql call below passes suppressTransaction:
/// false, so each batch runs inside the migration's transaction rather than outside it.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260702200000_SplitSeriesDateToken")]
public class SplitSeriesDateToken : Migration
{
    /// <summary>
    /// The steps run as separate batches in a fixed order: add the columns, move the placeholder
    /// data into them, then redefine the three procedures. The data step and the procedures both
    /// reference InvoiceDateToken and KotDateToken, so they can only run once the first batch has
    /// created those columns.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each ALTER runs only when COL_LENGTH reports that the column is missing, so rerunning
        // this batch against an already altered table does nothing. Because the columns are NOT
        // NULL with a named '' default, existing rows receive '' and no row is left NULL. The
        // UPDATE statements are kept in their own later batch because SQL Server compiles a whole
        // batch before running it, and a statement that names a column added earlier in the same
        // batch fails to compile.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'InvoiceDateToken') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD InvoiceDateToken NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoiceDateToken DEFAULT('');

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'KotDateToken') IS NULL
    ALTER TABLE dbo.InvoiceSeriesSettings ADD KotDateToken NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotDateToken DEFAULT('');
""", suppressTransaction: false);

        // Each statement lifts one placeholder out of a prefix and into the matching token column,
        // removing the "-{token}" form first and then any bare "{token}". For example,
        // 'INV-{yyyyMMdd}' becomes prefix 'INV' with token 'yyyyMMdd', and '{yy}INV' becomes 'INV'
        // with token 'yy'. The ISNULL(...)='' guard stops a later statement from overwriting a
        // token that is already set. As a result, if a prefix holds two placeholders, only the one
        // whose statement comes first in this list is moved, and the other is left in the prefix
        // text. The invoice and KOT columns are handled independently.
        migrationBuilder.Sql("""
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyyMMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyyMMdd}', ''), '{yyyyMMdd}', '') WHERE InvoicePrefix LIKE '%{yyyyMMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyMMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyMMdd}', ''), '{yyMMdd}', '') WHERE InvoicePrefix LIKE '%{yyMMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyyMM', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyyMM}', ''), '{yyyyMM}', '') WHERE InvoicePrefix LIKE '%{yyyyMM}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyMM', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyMM}', ''), '{yyMM}', '') WHERE InvoicePrefix LIKE '%{yyMM}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yyyy', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yyyy}', ''), '{yyyy}', '') WHERE InvoicePrefix LIKE '%{yyyy}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'yy', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{yy}', ''), '{yy}', '') WHERE InvoicePrefix LIKE '%{yy}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'MMdd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{MMdd}', ''), '{MMdd}', '') WHERE InvoicePrefix LIKE '%{MMdd}%' AND ISNULL(InvoiceDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET InvoiceDateToken = 'dd', InvoicePrefix = REPLACE(REPLACE(InvoicePrefix, '-{dd}', ''), '{dd}', '') WHERE InvoicePrefix LIKE '%{dd}%' AND ISNULL(InvoiceDateToken, '') = '';

UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyyMMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyyMMdd}', ''), '{yyyyMMdd}', '') WHERE KotPrefix LIKE '%{yyyyMMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyMMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyMMdd}', ''), '{yyMMdd}', '') WHERE KotPrefix LIKE '%{yyMMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyyMM', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyyMM}', ''), '{yyyyMM}', '') WHERE KotPrefix LIKE '%{yyyyMM}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyMM', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyMM}', ''), '{yyMM}', '') WHERE KotPrefix LIKE '%{yyMM}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yyyy', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yyyy}', ''), '{yyyy}', '') WHERE KotPrefix LIKE '%{yyyy}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'yy', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{yy}', ''), '{yy}', '') WHERE KotPrefix LIKE '%{yy}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'MMdd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{MMdd}', ''), '{MMdd}', '') WHERE KotPrefix LIKE '%{MMdd}%' AND ISNULL(KotDateToken, '') = '';
UPDATE dbo.InvoiceSeriesSettings SET KotDateToken = 'dd', KotPrefix = REPLACE(REPLACE(KotPrefix, '-{dd}', ''), '{dd}', '') WHERE KotPrefix LIKE '%{dd}%' AND ISNULL(KotDateToken, '') = '';
""", suppressTransaction: false);

        // Read path for the owner admin screen, limited to one tenant when @ClientTenantId is
        // given. Before reading, it inserts a default row for every outlet that has none: INV with
        // padding 6, KOT with padding 4, reset Never and active. The UPDLOCK, HOLDLOCK hint on the
        // NOT EXISTS check keeps two concurrent calls from both inserting a row for the same
        // outlet. The next numbers returned are display values only and nothing is written to the
        // stored counters. A number shows as 1 when the frequency is Daily, Monthly or Yearly and
        // the stored reset key differs from today's key. A NULL stored key counts as the current
        // key here, so it does not show a reset. The preview joins the prefix, a "-date" part when
        // a token is set, and the padded number. For example, prefix INV, no token and number 42
        // with padding 6 gives INV-000042.
        migrationBuilder.Sql("""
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
        DECLARE @Date112 nvarchar(8) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @DailyKey nvarchar(12) = @Date112;
        DECLARE @MonthlyKey nvarchar(12) = LEFT(@Date112, 6);
        DECLARE @YearlyKey nvarchar(12) = CONVERT(nvarchar(4), YEAR(@Today));

        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, InvoiceDateToken, NextInvoiceNumber, InvoicePadding, KotPrefix, KotDateToken, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
        SELECT o.ClientTenantId, o.Id, 'INV', '', 1, 6, 'KOT', '', 1, 4, 'Never', 1, NULL, NULL
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WITH (UPDLOCK, HOLDLOCK) WHERE s.OutletId = o.Id);

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.InvoiceDateToken,
            n.InvoiceNextNumber AS NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.KotDateToken,
            n.KotNextNumber AS NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, CASE WHEN d.InvoiceDatePart = '' THEN '' ELSE CONCAT('-', d.InvoiceDatePart) END, '-', p.InvoiceNumberText) AS InvoicePreview,
            CONCAT(s.KotPrefix, CASE WHEN d.KotDatePart = '' THEN '' ELSE CONCAT('-', d.KotDatePart) END, '-', p.KotNumberText) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        CROSS APPLY (
            SELECT
                InvoiceNextNumber = CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastInvoiceResetKey, @DailyKey) <> @DailyKey THEN 1
                                         WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastInvoiceResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                                         WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastInvoiceResetKey, @YearlyKey) <> @YearlyKey THEN 1
                                         ELSE s.NextInvoiceNumber END,
                KotNextNumber = CASE WHEN s.ResetFrequency = 'Daily' AND ISNULL(s.LastKotResetKey, @DailyKey) <> @DailyKey THEN 1
                                     WHEN s.ResetFrequency = 'Monthly' AND ISNULL(s.LastKotResetKey, @MonthlyKey) <> @MonthlyKey THEN 1
                                     WHEN s.ResetFrequency = 'Yearly' AND ISNULL(s.LastKotResetKey, @YearlyKey) <> @YearlyKey THEN 1
                                     ELSE s.NextKotNumber END
        ) n
        CROSS APPLY (
            SELECT
                InvoiceDatePart = CASE s.InvoiceDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END,
                KotDatePart = CASE s.KotDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END
        ) d
        CROSS APPLY (
            SELECT
                InvoiceNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), n.InvoiceNextNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), n.InvoiceNextNumber) ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), n.InvoiceNextNumber), s.InvoicePadding) END,
                KotNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), n.KotNextNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), n.KotNextNumber) ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), n.KotNextNumber), s.KotPadding) END
        ) p
        WHERE (@ClientTenantId IS NULL OR s.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""", suppressTransaction: false);

        // Save path that normalizes the input before writing. A blank prefix becomes INV or KOT,
        // next numbers are raised to at least 1, padding is clamped to between 1 and 18, and any
        // token outside the eight supported formats becomes ''. @ResetFrequency itself is not
        // checked; any value other than Daily, Monthly or Yearly gives a NULL reset key. If a row
        // for the outlet already exists under a different Id (with an @Id of 0 treated as -1), @Id
        // is switched to that row's Id. For example, @Id 0 with an existing row 7 updates row 7,
        // which keeps the outlet at one row. Both reset keys are set to the current period's key,
        // so the counter values being saved count as this period's numbers. When no matching row
        // is found within the tenant, a new row is inserted and SCOPE_IDENTITY supplies @Id for
        // the result query. That query echoes the stored numbers as saved, with no reset
        // adjustment, together with the previews.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id int,
    @OutletId int,
    @InvoicePrefix NVARCHAR(24),
    @InvoiceDateToken NVARCHAR(20) = '',
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(24),
    @KotDateToken NVARCHAR(20) = '',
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
        DECLARE @Date112 nvarchar(8) = CONVERT(nvarchar(8), @Today, 112);
        DECLARE @ResetKey nvarchar(12) = CASE @ResetFrequency
            WHEN 'Daily' THEN @Date112
            WHEN 'Monthly' THEN LEFT(@Date112, 6)
            WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today))
            ELSE NULL
        END;

        SET @InvoicePrefix = COALESCE(NULLIF(LTRIM(RTRIM(@InvoicePrefix)), ''), 'INV');
        SET @KotPrefix = COALESCE(NULLIF(LTRIM(RTRIM(@KotPrefix)), ''), 'KOT');
        SET @InvoiceDateToken = COALESCE(NULLIF(LTRIM(RTRIM(@InvoiceDateToken)), ''), '');
        SET @KotDateToken = COALESCE(NULLIF(LTRIM(RTRIM(@KotDateToken)), ''), '');
        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF @InvoiceDateToken NOT IN ('', 'yyyyMMdd', 'yyMMdd', 'yyyyMM', 'yyMM', 'yyyy', 'yy', 'MMdd', 'dd')
            SET @InvoiceDateToken = '';
        IF @KotDateToken NOT IN ('', 'yyyyMMdd', 'yyMMdd', 'yyyyMM', 'yyMM', 'yyyy', 'yy', 'MMdd', 'dd')
            SET @KotDateToken = '';

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51011, 'Outlet was not found for this client.', 1;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            SELECT @Id = Id FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId;

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                InvoicePrefix = @InvoicePrefix,
                InvoiceDateToken = @InvoiceDateToken,
                NextInvoiceNumber = @NextInvoiceNumber,
                InvoicePadding = @InvoicePadding,
                KotPrefix = @KotPrefix,
                KotDateToken = @KotDateToken,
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
                (ClientTenantId, OutletId, InvoicePrefix, InvoiceDateToken, NextInvoiceNumber, InvoicePadding, KotPrefix, KotDateToken, NextKotNumber, KotPadding, ResetFrequency, IsActive, LastInvoiceResetKey, LastKotResetKey)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @InvoiceDateToken, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @KotDateToken, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive, @ResetKey, @ResetKey);

            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END

        SELECT
            s.Id,
            s.OutletId,
            o.Name AS OutletName,
            o.Code AS OutletCode,
            s.InvoicePrefix,
            s.InvoiceDateToken,
            s.NextInvoiceNumber,
            s.InvoicePadding,
            s.KotPrefix,
            s.KotDateToken,
            s.NextKotNumber,
            s.KotPadding,
            s.ResetFrequency,
            s.IsActive,
            CONCAT(s.InvoicePrefix, CASE WHEN d.InvoiceDatePart = '' THEN '' ELSE CONCAT('-', d.InvoiceDatePart) END, '-', p.InvoiceNumberText) AS InvoicePreview,
            CONCAT(s.KotPrefix, CASE WHEN d.KotDatePart = '' THEN '' ELSE CONCAT('-', d.KotDatePart) END, '-', p.KotNumberText) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        CROSS APPLY (
            SELECT
                InvoiceDatePart = CASE s.InvoiceDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END,
                KotDatePart = CASE s.KotDateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END
        ) d
        CROSS APPLY (
            SELECT
                InvoiceNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextInvoiceNumber)) >= s.InvoicePadding THEN CONVERT(NVARCHAR(20), s.NextInvoiceNumber) ELSE RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding) END,
                KotNumberText = CASE WHEN LEN(CONVERT(NVARCHAR(20), s.NextKotNumber)) >= s.KotPadding THEN CONVERT(NVARCHAR(20), s.NextKotNumber) ELSE RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding) END
        ) p
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""", suppressTransaction: false);

        // Issues the next number and advances the stored counter in the same transaction. The
        // UPDLOCK, HOLDLOCK and ROWLOCK reads on the outlet's active row make concurrent callers
        // for one outlet wait on that row, so no two of them receive the same number. The INDEX
        // hint requires UX_InvoiceSeriesSettings_OutletId to exist. @SeriesType is compared after
        // UPPER, so 'kot' and 'Invoice' are accepted, and any other value throws 51006. When a
        // reset frequency is set and the stored key is NULL or differs from today's key, numbering
        // restarts at 1, and the new key is saved together with the next number plus one. With
        // Never, the key stays NULL and numbering never restarts. A number with more digits than
        // the padding throws 51007; for example, 10000 with padding 4. A result longer than 32
        // characters throws 51008, and the rollback then undoes the counter increment. The result
        // is selected only after COMMIT, so a caller never receives a number whose increment was
        // rolled back.
        migrationBuilder.Sql("""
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
            @DateToken NVARCHAR(20),
            @DatePart NVARCHAR(12),
            @NextNumber BIGINT,
            @Padding INT,
            @Digits NVARCHAR(20),
            @GeneratedNumber NVARCHAR(40),
            @ResetFrequency NVARCHAR(20),
            @StoredResetKey NVARCHAR(12),
            @CurrentResetKey NVARCHAR(12),
            @Today date = CONVERT(date, SYSDATETIME()),
            @Date112 nvarchar(8) = CONVERT(nvarchar(8), SYSDATETIME(), 112);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT @Prefix = KotPrefix, @DateToken = KotDateToken, @NextNumber = NextKotNumber, @Padding = KotPadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN @Date112 WHEN 'Monthly' THEN LEFT(@Date112, 6) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NULL OR @StoredResetKey <> @CurrentResetKey)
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
            SELECT @Prefix = InvoicePrefix, @DateToken = InvoiceDateToken, @NextNumber = NextInvoiceNumber, @Padding = InvoicePadding, @ResetFrequency = ResetFrequency, @StoredResetKey = LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK, ROWLOCK, INDEX(UX_InvoiceSeriesSettings_OutletId))
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            SET @CurrentResetKey = CASE @ResetFrequency WHEN 'Daily' THEN @Date112 WHEN 'Monthly' THEN LEFT(@Date112, 6) WHEN 'Yearly' THEN CONVERT(nvarchar(4), YEAR(@Today)) ELSE NULL END;
            IF @CurrentResetKey IS NOT NULL AND (@StoredResetKey IS NULL OR @StoredResetKey <> @CurrentResetKey)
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

        SET @DatePart = CASE @DateToken WHEN 'yyyyMMdd' THEN @Date112 WHEN 'yyMMdd' THEN RIGHT(@Date112, 6) WHEN 'yyyyMM' THEN LEFT(@Date112, 6) WHEN 'yyMM' THEN SUBSTRING(@Date112, 3, 4) WHEN 'yyyy' THEN LEFT(@Date112, 4) WHEN 'yy' THEN SUBSTRING(@Date112, 3, 2) WHEN 'MMdd' THEN RIGHT(@Date112, 4) WHEN 'dd' THEN RIGHT(@Date112, 2) ELSE '' END;
        SET @GeneratedNumber = CONCAT(@Prefix, CASE WHEN @DatePart = '' THEN '' ELSE CONCAT('-', @DatePart) END, '-', RIGHT(REPLICATE('0', @Padding) + @Digits, @Padding));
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
""", suppressTransaction: false);
    }

    /// <summary>
    /// Restores the procedures DateAwareOutletSeries set, then removes the two token columns.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The procedure bodies restored here are replaced while the token columns still exist,
        // because the procedures created in Up read those columns and would fail at run time once
        // the columns are dropped.
        migrationBuilder.Sql(DateAwareOutletSeries.GetInvoiceSeriesSettingsProcedure);
        // The save procedure is restored next so that writes stop supplying token parameters
        // before the columns are dropped.
        migrationBuilder.Sql(DateAwareOutletSeries.UpsertInvoiceSeriesSettingsProcedure);
        // The number-issuing procedure is restored last, still ahead of the column drop below.
        migrationBuilder.Sql(DateAwareOutletSeries.GetNextSeriesNumberProcedure);

        // SQL Server will not drop a column while a default constraint is bound to it, so each
        // block first looks up the default's actual name in sys.default_constraints and drops it
        // with dynamic SQL, since a constraint name held in a variable cannot be used directly in
        // ALTER TABLE. The COL_LENGTH checks let this batch run even when a column is already
        // gone. The token values are dropped with the columns and are not written back into the
        // prefixes.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'InvoiceDateToken') IS NOT NULL
BEGIN
    DECLARE @InvoiceDateTokenDefault sysname;
    SELECT @InvoiceDateTokenDefault = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'InvoiceDateToken';
    IF @InvoiceDateTokenDefault IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @InvoiceDateTokenDefault + ']');
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN InvoiceDateToken;
END

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'KotDateToken') IS NOT NULL
BEGIN
    DECLARE @KotDateTokenDefault sysname;
    SELECT @KotDateTokenDefault = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND c.name = 'KotDateToken';
    IF @KotDateTokenDefault IS NOT NULL EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @KotDateTokenDefault + ']');
    ALTER TABLE dbo.InvoiceSeriesSettings DROP COLUMN KotDateToken;
END
""", suppressTransaction: false);
    }
}
