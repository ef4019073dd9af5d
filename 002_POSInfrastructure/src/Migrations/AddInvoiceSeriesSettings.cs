/*
 * Creates a per-outlet numbering table for invoice and KOT series and three owner-admin procedures
 * over it: one lists settings, one saves them and one hands out the next formatted number. A
 * unique index on OutletId allows one row per outlet, and the save procedure checks this again.
 * The list and number procedures both create a default row for an outlet that has none, so they
 * work before anyone saves settings. An optional ClientTenantId limits each procedure to one
 * tenant's outlets; NULL covers every outlet.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260503143000_AddInvoiceSeriesSettings")]
public class AddInvoiceSeriesSettings : Migration
{
    /// <summary>
    /// Each SQL block runs as its own batch, because CREATE OR ALTER PROCEDURE must be the first
    /// statement in a batch.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The table and both indexes are created only if missing, so this step can rerun. The
        // column defaults (INV with 6 digits, KOT with 4 digits, both starting at 1, reset Never,
        // active) are what a row gets when only ClientTenantId and OutletId are inserted, as the
        // number procedure does.
        migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.InvoiceSeriesSettings', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InvoiceSeriesSettings
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_InvoiceSeriesSettings PRIMARY KEY,
        ClientTenantId INT NULL,
        OutletId INT NOT NULL,
        InvoicePrefix NVARCHAR(12) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoicePrefix DEFAULT('INV'),
        NextInvoiceNumber INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_NextInvoiceNumber DEFAULT(1),
        InvoicePadding INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_InvoicePadding DEFAULT(6),
        KotPrefix NVARCHAR(12) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotPrefix DEFAULT('KOT'),
        NextKotNumber INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_NextKotNumber DEFAULT(1),
        KotPadding INT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_KotPadding DEFAULT(4),
        ResetFrequency NVARCHAR(20) NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_ResetFrequency DEFAULT('Never'),
        IsActive BIT NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_IsActive DEFAULT(1),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_CreatedAt DEFAULT(SYSUTCDATETIME()),
        UpdatedAt DATETIME2 NOT NULL CONSTRAINT DF_InvoiceSeriesSettings_UpdatedAt DEFAULT(SYSUTCDATETIME()),
        CONSTRAINT FK_InvoiceSeriesSettings_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_InvoiceSeriesSettings_Outlet' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE UNIQUE INDEX UX_InvoiceSeriesSettings_Outlet ON dbo.InvoiceSeriesSettings(OutletId);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceSeriesSettings_ClientTenantId' AND object_id = OBJECT_ID(N'dbo.InvoiceSeriesSettings'))
    CREATE INDEX IX_InvoiceSeriesSettings_ClientTenantId ON dbo.InvoiceSeriesSettings(ClientTenantId);
");

        // Before listing, inserts a default row for each in-scope outlet that has none, so the
        // result holds one row per outlet, ordered by outlet name. Previews pad the next number on
        // the left to the padding width: INV with padding 6 and next 42 builds '000000' plus '42',
        // RIGHT keeps the last 6 characters '000042', and the preview is INV-000042.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId, InvoicePrefix, NextInvoiceNumber, InvoicePadding, KotPrefix, NextKotNumber, KotPadding, ResetFrequency, IsActive)
        SELECT o.ClientTenantId, o.Id, 'INV', 1, 6, 'KOT', 1, 4, 'Never', 1
        FROM dbo.Outlets o
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
          AND NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId = o.Id);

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
            CONCAT(s.InvoicePrefix, '-', RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        ORDER BY o.Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END;
");

        // One transaction first checks that the outlet exists for the tenant, then that no other
        // row uses that outlet. With @Id 0 the comparison is against -1, so any existing row
        // conflicts; with @Id 7, row 7 itself is excluded. A positive @Id that matches a row
        // visible to the tenant is updated. Otherwise, including a positive @Id outside the
        // tenant, a new row is inserted and @Id takes SCOPE_IDENTITY. Without a tenant,
        // ClientTenantId is copied from the outlet. The saved row is returned with the same
        // preview columns as the list procedure.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings
    @Id INT = 0,
    @OutletId INT,
    @InvoicePrefix NVARCHAR(12),
    @NextInvoiceNumber INT,
    @InvoicePadding INT,
    @KotPrefix NVARCHAR(12),
    @NextKotNumber INT,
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

        IF EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WHERE OutletId = @OutletId AND Id <> ISNULL(NULLIF(@Id, 0), -1))
            THROW 51001, 'This outlet already has an invoice series.', 1;

        IF @Id > 0 AND EXISTS (
            SELECT 1
            FROM dbo.InvoiceSeriesSettings s
            INNER JOIN dbo.Outlets so ON so.Id = s.OutletId
            WHERE s.Id = @Id
              AND (@ClientTenantId IS NULL OR so.ClientTenantId = @ClientTenantId)
        )
        BEGIN
            UPDATE dbo.InvoiceSeriesSettings
            SET OutletId = @OutletId,
                ClientTenantId = COALESCE(@ClientTenantId, (SELECT ClientTenantId FROM dbo.Outlets WHERE Id = @OutletId)),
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

        COMMIT TRANSACTION;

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
            CONCAT(s.InvoicePrefix, '-', RIGHT(REPLICATE('0', s.InvoicePadding) + CONVERT(NVARCHAR(20), s.NextInvoiceNumber), s.InvoicePadding)) AS InvoicePreview,
            CONCAT(s.KotPrefix, '-', RIGHT(REPLICATE('0', s.KotPadding) + CONVERT(NVARCHAR(20), s.NextKotNumber), s.KotPadding)) AS KotPreview
        FROM dbo.InvoiceSeriesSettings s
        INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
        WHERE s.Id = @Id;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
");

        // Reads and advances the counter in one transaction, so a rollback also undoes the
        // increment. The UPDLOCK, HOLDLOCK check keeps the outlet's key range locked until commit,
        // so two first calls for an outlet cannot both insert a row. Any @SeriesType other than
        // KOT, in any letter case, uses the invoice series. An inactive row leaves @NextNumber
        // NULL and raises 51003 or 51004. The zero count is Padding minus the digit count: KOT
        // with padding 4 and next 7 gives KOT-0007.
        migrationBuilder.Sql(@"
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

        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, HOLDLOCK) WHERE OutletId = @OutletId)
        BEGIN
            INSERT INTO dbo.InvoiceSeriesSettings (ClientTenantId, OutletId)
            SELECT ClientTenantId, Id
            FROM dbo.Outlets
            WHERE Id = @OutletId;
        END

        DECLARE
            @Prefix NVARCHAR(12),
            @NextNumber INT,
            @Padding INT,
            @GeneratedNumber NVARCHAR(40);

        IF UPPER(@SeriesType) = N'KOT'
        BEGIN
            SELECT
                @Prefix = KotPrefix,
                @NextNumber = NextKotNumber,
                @Padding = KotPadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, ROWLOCK)
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextKotNumber = NextKotNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId;
        END
        ELSE
        BEGIN
            SELECT
                @Prefix = InvoicePrefix,
                @NextNumber = NextInvoiceNumber,
                @Padding = InvoicePadding
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK, ROWLOCK)
            WHERE OutletId = @OutletId AND IsActive = 1;

            IF @NextNumber IS NULL
                THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;

            UPDATE dbo.InvoiceSeriesSettings
            SET NextInvoiceNumber = NextInvoiceNumber + 1,
                UpdatedAt = SYSUTCDATETIME()
            WHERE OutletId = @OutletId;
        END

        SET @GeneratedNumber = CONCAT(@Prefix, '-', REPLICATE('0', @Padding - LEN(CONVERT(NVARCHAR(20), @NextNumber))), CONVERT(NVARCHAR(20), @NextNumber));

        COMMIT TRANSACTION;

        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
");
    }

    /// <summary>
    /// Drops the three procedures, then the table together with its indexes and foreign key. IF
    /// EXISTS lets this run even if Up stopped partway.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetNextSeriesNumber;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertInvoiceSeriesSettings;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.InvoiceSeriesSettings;");
    }
}
