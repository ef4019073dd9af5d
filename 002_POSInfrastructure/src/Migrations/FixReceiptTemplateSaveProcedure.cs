/*
 * Redefines the two owner-admin procedures that read and save receipt template settings so that
 * both carry a default paper profile. The read procedure collects every dbo.AppSettings row whose
 * key starts with 'Receipt.' into a single result row and fills in defaults for missing keys. The
 * save procedure cleans up its parameters, upserts one row per key, commits, and then calls the
 * read procedure so its caller gets back what was stored. Down puts back both procedures without
 * the paper profile.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Adds the Receipt.DefaultPaperProfile setting to the receipt template read and save procedures,
/// which keep their settings as key/value rows in dbo.AppSettings.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260706171500_FixReceiptTemplateSaveProcedure")]
public class FixReceiptTemplateSaveProcedure : Migration
{
    /// <summary>
    /// Both procedures are rewritten together because Save returns its result by calling Get, so
    /// the two must agree on the columns. CREATE OR ALTER lets each script run whether or not the
    /// procedure already exists.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // MAX(CASE ...) per key turns the key/value rows into one column per setting. Because the
        // aggregate has no GROUP BY, it returns exactly one row even when no Receipt key is
        // stored. A missing key gives NULL, which COALESCE replaces with the default; with no
        // Receipt.DefaultPaperProfile row, the column reads 'Thermal80'. A flag reads 1 when its
        // stored text is 'true' or its key is absent, and 0 for a stored 'false'. With XACT_ABORT
        // and the CATCH block, any error rolls back the open transaction and is rethrown to the
        // caller.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.BusinessName' THEN [Value] END), N'POSSystem') AS BusinessName,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine1' THEN [Value] END), N'') AS AddressLine1,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine2' THEN [Value] END), N'') AS AddressLine2,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.PhoneNumber' THEN [Value] END), N'') AS PhoneNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumberLabel' THEN [Value] END), N'GSTIN') AS TaxNumberLabel,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumber' THEN [Value] END), N'') AS TaxNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.FooterText' THEN [Value] END), N'Thank you, visit again.') AS FooterText,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.DefaultPaperProfile' THEN [Value] END), N'Thermal80') AS DefaultPaperProfile,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowOutletName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowOutletName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowCustomerName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowCustomerName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowServiceMode' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowServiceMode,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowPaymentDetails' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowPaymentDetails,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowReprintLabel' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowReprintLabel
        FROM dbo.AppSettings
        WHERE [Key] LIKE N'Receipt.%';

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

        // Name, tax label, footer and paper profile are trimmed and fall back to their defaults
        // when NULL or blank: '  ' trims to '', NULLIF turns that into NULL, and COALESCE stores
        // 'Thermal80'. Address, phone and tax number are stored untrimmed, with NULL becoming ''.
        // A NULL flag fails the = 1 test and is stored as 'false'. The staging table's
        // 500-character Value column holds any parameter, since the widest is 250. The MERGE
        // updates keys that exist, inserts missing ones and leaves all other AppSettings rows
        // alone. Get runs after COMMIT, so the returned row shows the saved values with defaults
        // applied.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
    @BusinessName nvarchar(160),
    @AddressLine1 nvarchar(250),
    @AddressLine2 nvarchar(250),
    @PhoneNumber nvarchar(40),
    @TaxNumberLabel nvarchar(40),
    @TaxNumber nvarchar(60),
    @FooterText nvarchar(250),
    @DefaultPaperProfile nvarchar(40),
    @ShowOutletName bit,
    @ShowCustomerName bit,
    @ShowServiceMode bit,
    @ShowPaymentDetails bit,
    @ShowReprintLabel bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Settings TABLE([Key] nvarchar(80) NOT NULL, [Value] nvarchar(500) NOT NULL);
        INSERT INTO @Settings([Key], [Value]) VALUES
        (N'Receipt.BusinessName', COALESCE(NULLIF(LTRIM(RTRIM(@BusinessName)), N''), N'POSSystem')),
        (N'Receipt.AddressLine1', COALESCE(@AddressLine1, N'')),
        (N'Receipt.AddressLine2', COALESCE(@AddressLine2, N'')),
        (N'Receipt.PhoneNumber', COALESCE(@PhoneNumber, N'')),
        (N'Receipt.TaxNumberLabel', COALESCE(NULLIF(LTRIM(RTRIM(@TaxNumberLabel)), N''), N'GSTIN')),
        (N'Receipt.TaxNumber', COALESCE(@TaxNumber, N'')),
        (N'Receipt.FooterText', COALESCE(NULLIF(LTRIM(RTRIM(@FooterText)), N''), N'Thank you, visit again.')),
        (N'Receipt.DefaultPaperProfile', COALESCE(NULLIF(LTRIM(RTRIM(@DefaultPaperProfile)), N''), N'Thermal80')),
        (N'Receipt.ShowOutletName', CASE WHEN @ShowOutletName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowCustomerName', CASE WHEN @ShowCustomerName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowServiceMode', CASE WHEN @ShowServiceMode = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowPaymentDetails', CASE WHEN @ShowPaymentDetails = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowReprintLabel', CASE WHEN @ShowReprintLabel = 1 THEN N'true' ELSE N'false' END);

        MERGE dbo.AppSettings AS target
        USING @Settings AS source
            ON target.[Key] = source.[Key]
        WHEN MATCHED THEN
            UPDATE SET [Value] = source.[Value], UpdatedAt = SYSUTCDATETIME()
        WHEN NOT MATCHED THEN
            INSERT ([Key], [Value], UpdatedAt) VALUES (source.[Key], source.[Value], SYSUTCDATETIME());

        COMMIT TRANSACTION;
        EXEC dbo.usp_OwnerAdmin_GetReceiptTemplateSettings;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This is the same pivot as in Up without the paper profile column, so anything that reads
        // this result set must not expect DefaultPaperProfile.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetReceiptTemplateSettings
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.BusinessName' THEN [Value] END), N'POSSystem') AS BusinessName,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine1' THEN [Value] END), N'') AS AddressLine1,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.AddressLine2' THEN [Value] END), N'') AS AddressLine2,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.PhoneNumber' THEN [Value] END), N'') AS PhoneNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumberLabel' THEN [Value] END), N'GSTIN') AS TaxNumberLabel,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.TaxNumber' THEN [Value] END), N'') AS TaxNumber,
            COALESCE(MAX(CASE WHEN [Key] = N'Receipt.FooterText' THEN [Value] END), N'Thank you, visit again.') AS FooterText,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowOutletName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowOutletName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowCustomerName' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowCustomerName,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowServiceMode' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowServiceMode,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowPaymentDetails' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowPaymentDetails,
            CAST(CASE COALESCE(MAX(CASE WHEN [Key] = N'Receipt.ShowReprintLabel' THEN [Value] END), N'true') WHEN N'true' THEN 1 ELSE 0 END AS bit) AS ShowReprintLabel
        FROM dbo.AppSettings
        WHERE [Key] LIKE N'Receipt.%';

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

        // The restored Save takes twelve parameters instead of thirteen. Its @Settings rows and
        // its closing call to Get match the restored read procedure, so the returned row again
        // lacks the paper profile.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveReceiptTemplateSettings
    @BusinessName nvarchar(160),
    @AddressLine1 nvarchar(250),
    @AddressLine2 nvarchar(250),
    @PhoneNumber nvarchar(40),
    @TaxNumberLabel nvarchar(40),
    @TaxNumber nvarchar(60),
    @FooterText nvarchar(250),
    @ShowOutletName bit,
    @ShowCustomerName bit,
    @ShowServiceMode bit,
    @ShowPaymentDetails bit,
    @ShowReprintLabel bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @Settings TABLE([Key] nvarchar(80) NOT NULL, [Value] nvarchar(500) NOT NULL);
        INSERT INTO @Settings([Key], [Value]) VALUES
        (N'Receipt.BusinessName', COALESCE(NULLIF(LTRIM(RTRIM(@BusinessName)), N''), N'POSSystem')),
        (N'Receipt.AddressLine1', COALESCE(@AddressLine1, N'')),
        (N'Receipt.AddressLine2', COALESCE(@AddressLine2, N'')),
        (N'Receipt.PhoneNumber', COALESCE(@PhoneNumber, N'')),
        (N'Receipt.TaxNumberLabel', COALESCE(NULLIF(LTRIM(RTRIM(@TaxNumberLabel)), N''), N'GSTIN')),
        (N'Receipt.TaxNumber', COALESCE(@TaxNumber, N'')),
        (N'Receipt.FooterText', COALESCE(NULLIF(LTRIM(RTRIM(@FooterText)), N''), N'Thank you, visit again.')),
        (N'Receipt.ShowOutletName', CASE WHEN @ShowOutletName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowCustomerName', CASE WHEN @ShowCustomerName = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowServiceMode', CASE WHEN @ShowServiceMode = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowPaymentDetails', CASE WHEN @ShowPaymentDetails = 1 THEN N'true' ELSE N'false' END),
        (N'Receipt.ShowReprintLabel', CASE WHEN @ShowReprintLabel = 1 THEN N'true' ELSE N'false' END);

        MERGE dbo.AppSettings AS target
        USING @Settings AS source
            ON target.[Key] = source.[Key]
        WHEN MATCHED THEN
            UPDATE SET [Value] = source.[Value], UpdatedAt = SYSUTCDATETIME()
        WHEN NOT MATCHED THEN
            INSERT ([Key], [Value], UpdatedAt) VALUES (source.[Key], source.[Value], SYSUTCDATETIME());

        COMMIT TRANSACTION;
        EXEC dbo.usp_OwnerAdmin_GetReceiptTemplateSettings;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }
}
