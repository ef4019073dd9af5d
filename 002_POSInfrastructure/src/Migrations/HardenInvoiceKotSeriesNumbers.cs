/*
 * Provides the database side of per-outlet invoice and KOT numbering. Up widens both counters to
 * BIGINT, keeps one settings row per outlet and backs that with a unique index, and adds indexes
 * on invoice numbers and tokens. It then installs three procedures: one lists settings and seeds
 * missing rows, one upserts a row, and one hands out the next formatted number and advances the
 * counter. All three format numbers the same way: prefix, a hyphen, then the number left-padded
 * with zeros. Down rolls the schema back to INT counters and a non-unique outlet index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Binds the migration to PosDbContext, and the migration id sets where EF places it in the
    /// migration sequence.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260627121000_HardenInvoiceKotSeriesNumbers")]
    public class HardenInvoiceKotSeriesNumbers : Migration
    {
        internal const string UpsertInvoiceSeriesSettingsProcedure = @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id INT,
    @OutletId INT,
    @InvoicePrefix NVARCHAR(12),
    @NextInvoiceNumber BIGINT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(12),
    @NextKotNumber BIGINT,
    @KotPadding INT,
    @ResetFrequency NVARCHAR(20),
    @IsActive BIT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51000, 'Outlet was not found for this client.', 1;

        SET @NextInvoiceNumber = CASE WHEN @NextInvoiceNumber < 1 THEN 1 ELSE @NextInvoiceNumber END;
        SET @NextKotNumber = CASE WHEN @NextKotNumber < 1 THEN 1 ELSE @NextKotNumber END;
        SET @InvoicePadding = CASE WHEN @InvoicePadding < 1 THEN 1 WHEN @InvoicePadding > 18 THEN 18 ELSE @InvoicePadding END;
        SET @KotPadding = CASE WHEN @KotPadding < 1 THEN 1 WHEN @KotPadding > 18 THEN 18 ELSE @KotPadding END;

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            THROW 51001, 'Invoice series already exists for this outlet.', 1;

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
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings
                (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
            VALUES
                (COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)), @OutletId, @InvoicePrefix, @NextInvoiceNumber, @InvoicePadding, @KotPrefix, @NextKotNumber, @KotPadding, @ResetFrequency, @IsActive);

            SET @Id = CONVERT(INT, SCOPE_IDENTITY());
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
        WHERE s.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;";

        /// <summary>
        /// Runs the schema batch first. The procedures created afterwards name
        /// UX_InvoiceSeriesSettings_OutletId in INDEX hints, and that index only exists once the
        /// batch has run.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column change first drops the column's current default constraint, because SQL
            // Server will not alter a column that a default depends on. It then re-adds a named
            // default of 1. Duplicates are deleted before the unique index is built, keeping one
            // row per outlet ranked by active first, then latest UpdatedAt, then highest Id. For
            // example, if outlet 3 has an inactive Id 4 and an active Id 7, Id 7 is kept. A unique
            // invoice-number index that already exists is renamed rather than rebuilt, and a
            // non-unique one is replaced. Creating the new unique index needs distinct
            // InvoiceNumber values.
            migrationBuilder.Sql(@"DECLARE @DefaultConstraintName sysname;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextInvoiceNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextInvoiceNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextInvoiceNumber BIGINT NOT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND name = 'DF_InvoiceSeriesSettings_NextInvoiceNumber')
        ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1) FOR NextInvoiceNumber;
END

SET @DefaultConstraintName = NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextKotNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextKotNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextKotNumber BIGINT NOT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings') AND name = 'DF_InvoiceSeriesSettings_NextKotNumber')
        ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1) FOR NextKotNumber;
END

;WITH DuplicateSeries AS
(
    SELECT
        Id,
        ROW_NUMBER() OVER (
            PARTITION BY OutletId
            ORDER BY IsActive DESC, UpdatedAt DESC, Id DESC
        ) AS DuplicateRank
    FROM dbo.InvoiceSeriesSettings
)
DELETE FROM DuplicateSeries
WHERE DuplicateRank > 1;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX IX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE UNIQUE INDEX UX_InvoiceSeriesSettings_OutletId
        ON dbo.InvoiceSeriesSettings(OutletId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive
        ON dbo.InvoiceSeriesSettings(ClientTenantId, OutletId, IsActive)
        INCLUDE (InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices') AND is_unique = 0)
    DROP INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices') AND is_unique = 1)
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    EXEC sp_rename N'dbo.Invoices.IX_Invoices_InvoiceNumber', N'UX_Invoices_InvoiceNumber', N'INDEX';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE UNIQUE INDEX UX_Invoices_InvoiceNumber
        ON dbo.Invoices(InvoiceNumber);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ParkedBills_OutletId_Token' AND object_id = OBJECT_ID(N'dbo.ParkedBills'))
    CREATE INDEX IX_ParkedBills_OutletId_Token
        ON dbo.ParkedBills(OutletId, Token);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TableOrders_Token' AND object_id = OBJECT_ID(N'dbo.TableOrders'))
    CREATE INDEX IX_TableOrders_Token
        ON dbo.TableOrders(Token);");

            // Reading also writes. Every active outlet in scope without a settings row gets one,
            // using INV and KOT prefixes, both counters at 1, paddings 6 and 4, reset 'Never', and
            // active. The locked NOT EXISTS stops two concurrent calls from seeding the same
            // outlet twice. A NULL tenant seeds and returns rows for all tenants. A freshly seeded
            // row previews as INV-000001 and KOT-0001. Rows are ordered by outlet name, and
            // inactive outlets that already have rows are still returned.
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

            // Applies the same procedure text held in the constant above.
            migrationBuilder.Sql(UpsertInvoiceSeriesSettingsProcedure);

            // Hands out the current counter value and stores value + 1 in one transaction. UPDLOCK
            // with HOLDLOCK on the read means two callers for the same outlet cannot both read the
            // same value. If the outlet has no row, one is inserted with only tenant and outlet
            // set, and the other columns take the table's defaults. @SeriesType is matched
            // case-insensitively against 'KOT', and every other value takes the invoice branch.
            // For example, with NextKotNumber 7 and padding 4 it returns KOT-0007 and leaves 8. A
            // number longer than the padding, such as 1234567 with padding 6, is returned unpadded
            // and untruncated. An inactive row leaves @NextNumber NULL, so 51003 or 51004 is
            // thrown and the CATCH rolls back.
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
        ELSE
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
        /// Reverses Up in the opposite order and keeps the unique constraint on invoice numbers.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the token indexes, and renames the unique invoice-number index back to its IX
            // name or recreates it as unique. It replaces the unique outlet index and the covering
            // index with a plain non-unique OutletId index. Narrowing the counters back to INT
            // fails if any stored value exceeds the INT range. The defaults are re-added
            // unconditionally here, since the lookup just dropped whichever default the column
            // had.
            migrationBuilder.Sql(@"DECLARE @DefaultConstraintName sysname;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TableOrders_Token' AND object_id = OBJECT_ID(N'dbo.TableOrders'))
    DROP INDEX IX_TableOrders_Token ON dbo.TableOrders;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ParkedBills_OutletId_Token' AND object_id = OBJECT_ID(N'dbo.ParkedBills'))
    DROP INDEX IX_ParkedBills_OutletId_Token ON dbo.ParkedBills;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    EXEC sp_rename N'dbo.Invoices.UX_Invoices_InvoiceNumber', N'IX_Invoices_InvoiceNumber', N'INDEX';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE UNIQUE INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices(InvoiceNumber);

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX IX_InvoiceSeriesSettings_ClientTenantId_OutletId_IsActive ON dbo.InvoiceSeriesSettings;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    DROP INDEX UX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_OutletId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_OutletId ON dbo.InvoiceSeriesSettings(OutletId);

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextInvoiceNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextInvoiceNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextInvoiceNumber INT NOT NULL;
    ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1) FOR NextInvoiceNumber;
END

SET @DefaultConstraintName = NULL;

IF COL_LENGTH('dbo.InvoiceSeriesSettings', 'NextKotNumber') IS NOT NULL
BEGIN
    SELECT @DefaultConstraintName = dc.name
    FROM sys.default_constraints dc
    INNER JOIN sys.columns c ON c.default_object_id = dc.object_id
    WHERE dc.parent_object_id = OBJECT_ID('dbo.InvoiceSeriesSettings')
      AND c.name = 'NextKotNumber';

    IF @DefaultConstraintName IS NOT NULL
        EXEC('ALTER TABLE dbo.InvoiceSeriesSettings DROP CONSTRAINT [' + @DefaultConstraintName + ']');

    ALTER TABLE dbo.InvoiceSeriesSettings ALTER COLUMN NextKotNumber INT NOT NULL;
    ALTER TABLE dbo.InvoiceSeriesSettings ADD CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1) FOR NextKotNumber;
END");
        }
    }
}
