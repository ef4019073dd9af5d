/*
 * Adds a paper profile to each print route and a default paper profile to the receipt settings,
 * then redefines the four owner-admin stored procedures that read and write those two stores so
 * they carry the new values. Up adds the PrintRoutes column first, backfills it by print type and
 * seeds the AppSettings key if it is absent. Only then does it recreate the procedures, because
 * each procedure text names PaperProfile or the new key. Down runs in reverse: it restores the
 * earlier procedure bodies and deletes the setting row before dropping the column, so no procedure
 * is left naming a column that is gone. Every procedure wraps its work in an explicit transaction,
 * with XACT_ABORT and a CATCH block that rolls back and rethrows the original error.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Registers the migration against PosDbContext under its migration id; the migration tooling
/// applies migrations in id order.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260706170000_AddReceiptPrintProfiles")]
public class AddReceiptPrintProfiles : Migration
{
    /// <summary>
    /// Schema change, backfill, seed and procedure rewrites run as separate statements in this
    /// order, because each later step relies on the column or setting created by an earlier one.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Adding a NOT NULL column to a table that already has rows succeeds only because a
        // default value is given. The nvarchar(40) width matches the @PaperProfile and
        // @DefaultPaperProfile parameters declared by the procedures below.
        migrationBuilder.AddColumn<string>(
            name: "PaperProfile",
            table: "PrintRoutes",
            type: "nvarchar(40)",
            maxLength: 40,
            nullable: false,
            defaultValue: "Thermal80");

        // Every row is Thermal80 from the column default right after the add, so the WHERE takes
        // those as well as blank values. The CASE maps receipt, KOT, kitchen and cash drawer
        // routes to Thermal80 and every other print type to A4.
        migrationBuilder.Sql(@"
UPDATE dbo.PrintRoutes
SET PaperProfile =
    CASE
        WHEN PrintType IN (N'Receipt', N'KOT', N'Kitchen', N'CashDrawer') THEN N'Thermal80'
        ELSE N'A4'
    END
WHERE PaperProfile IS NULL OR LTRIM(RTRIM(PaperProfile)) IN (N'', N'Thermal80');");

        // Inserts the key only when it is missing, so a value an owner has already saved is kept.
        // The Get procedure below falls back to the same Thermal80 value when the row is absent,
        // so the seeded row and the fallback agree.
        migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM dbo.AppSettings WHERE [Key] = N'Receipt.DefaultPaperProfile')
BEGIN
    INSERT INTO dbo.AppSettings([Key], [Value], UpdatedAt)
    VALUES (N'Receipt.DefaultPaperProfile', N'Thermal80', SYSUTCDATETIME());
END");

        // Pivots the AppSettings rows whose key starts with Receipt. into one row with a column
        // per setting. Each MAX(CASE ...) picks the value for its key, or NULL when the key is
        // missing, and COALESCE substitutes the default. The aggregate has no GROUP BY, so exactly
        // one row comes back even when no Receipt. keys exist, and that row holds all defaults. A
        // flag is 1 when its key is missing or its text equals true, and 0 for any other text: a
        // missing ShowReprintLabel reads 1, a stored value of no reads 0.
        migrationBuilder.Sql(@"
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
END");

        // Turns the thirteen inputs into key/value rows in a table variable and MERGEs them into
        // AppSettings, updating keys that exist and inserting missing ones, each with a fresh UTC
        // timestamp. Receipt. keys outside this list are untouched. Business name, tax label,
        // footer and paper profile are trimmed, and a blank or NULL value saves as the same
        // default the Get procedure uses, so three spaces save as the default. Address lines,
        // phone and tax number are not trimmed; NULL becomes an empty string. A flag saves as true
        // only when it is 1, so NULL saves false. After the commit the Get procedure returns the
        // stored settings as one row.
        migrationBuilder.Sql(@"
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
END");

        // Lists print routes with their PaperProfile. A NULL tenant id returns every tenant's
        // routes. A given outlet id returns that outlet's routes plus the routes that have no
        // outlet. Through the LEFT JOIN, OutletName reads All outlets for outlet-less routes and
        // is empty when OutletId has no matching Outlets row. Defaults come first, then rows sort
        // by print type and route name.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetPrintRoutes
    @ClientTenantId int = NULL,
    @OutletId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT pr.Id,
               pr.OutletId,
               ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
               pr.RouteName,
               pr.PrintType,
               pr.PrinterName,
               pr.ConnectionType,
               pr.Address,
               pr.Copies,
               pr.PaperProfile,
               pr.IsDefault,
               pr.IsActive
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR pr.OutletId = @OutletId OR pr.OutletId IS NULL)
        ORDER BY pr.IsDefault DESC, pr.PrintType, pr.RouteName;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Inserts a route when @Id is 0, negative or NULL, and returns the new row through
        // SCOPE_IDENTITY. Otherwise it updates the tenant's route with that id; an id with no
        // match updates nothing and the final SELECT returns no row. Before any write, Copies is
        // clamped to 1–10 (NULL or 0 becomes 1, 15 becomes 10, 3 stays 3) and a blank paper
        // profile becomes Thermal80. An outlet that is not the tenant's raises error 51000 before
        // any change. Marking a route default first clears the flag on the tenant's routes with
        // the same outlet and print type, where ISNULL(..., 0) groups outlet-less routes together.
        // That clearing shares the transaction, so a failed write restores the cleared flags.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertPrintRoute
    @Id int = 0,
    @ClientTenantId int = NULL,
    @OutletId int = NULL,
    @RouteName nvarchar(120),
    @PrintType nvarchar(40),
    @PrinterName nvarchar(160),
    @ConnectionType nvarchar(40),
    @Address nvarchar(250),
    @Copies int,
    @PaperProfile nvarchar(40),
    @IsDefault bit,
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Copies = CASE WHEN @Copies IS NULL OR @Copies < 1 THEN 1 WHEN @Copies > 10 THEN 10 ELSE @Copies END;
        SET @PaperProfile = COALESCE(NULLIF(LTRIM(RTRIM(@PaperProfile)), N''), N'Thermal80');

        IF @OutletId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51000, 'Selected outlet was not found for this client.', 1;

        IF @IsDefault = 1
        BEGIN
            UPDATE dbo.PrintRoutes
            SET IsDefault = 0, UpdatedAt = SYSUTCDATETIME()
            WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
              AND ISNULL(OutletId, 0) = ISNULL(@OutletId, 0)
              AND PrintType = @PrintType
              AND Id <> ISNULL(@Id, 0);
        END

        IF @Id > 0
        BEGIN
            UPDATE dbo.PrintRoutes
            SET OutletId = @OutletId,
                RouteName = LTRIM(RTRIM(@RouteName)),
                PrintType = LTRIM(RTRIM(@PrintType)),
                PrinterName = LTRIM(RTRIM(@PrinterName)),
                ConnectionType = LTRIM(RTRIM(@ConnectionType)),
                Address = COALESCE(@Address, ''),
                Copies = @Copies,
                PaperProfile = @PaperProfile,
                IsDefault = @IsDefault,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
        END
        ELSE
        BEGIN
            INSERT INTO dbo.PrintRoutes
                (ClientTenantId, OutletId, RouteName, PrintType, PrinterName, ConnectionType, Address, Copies, PaperProfile, IsDefault, IsActive, UpdatedAt)
            VALUES
                (@ClientTenantId, @OutletId, LTRIM(RTRIM(@RouteName)), LTRIM(RTRIM(@PrintType)), LTRIM(RTRIM(@PrinterName)), LTRIM(RTRIM(@ConnectionType)),
                 COALESCE(@Address, ''), @Copies, @PaperProfile, @IsDefault, @IsActive, SYSUTCDATETIME());
            SET @Id = SCOPE_IDENTITY();
        END

        SELECT pr.Id,
               pr.OutletId,
               ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
               pr.RouteName,
               pr.PrintType,
               pr.PrinterName,
               pr.ConnectionType,
               pr.Address,
               pr.Copies,
               pr.PaperProfile,
               pr.IsDefault,
               pr.IsActive
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE pr.Id = @Id
          AND (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <summary>
    /// Puts back the procedure bodies that have no paper-profile handling, deletes the seeded
    /// setting, and drops the column last. Every stored route paper profile is lost with the
    /// column.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Same pivot as the Up version without the DefaultPaperProfile column, so callers again
        // receive twelve columns.
        migrationBuilder.Sql(@"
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
END");

        // Save procedure without the @DefaultPaperProfile parameter. Its MERGE writes only the
        // twelve remaining keys and never touches Receipt.DefaultPaperProfile, which the next
        // statement deletes.
        migrationBuilder.Sql(@"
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
END");

        // Removes the seeded default profile row; neither restored settings procedure reads or
        // writes this key.
        migrationBuilder.Sql("DELETE FROM dbo.AppSettings WHERE [Key] = N'Receipt.DefaultPaperProfile';");

        // Same filtering, outlet naming and ordering as the Up version, without the PaperProfile
        // column, so the procedure stays valid once that column is dropped below.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetPrintRoutes
    @ClientTenantId int = NULL,
    @OutletId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT pr.Id,
               pr.OutletId,
               ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
               pr.RouteName,
               pr.PrintType,
               pr.PrinterName,
               pr.ConnectionType,
               pr.Address,
               pr.Copies,
               pr.IsDefault,
               pr.IsActive
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE (@ClientTenantId IS NULL OR pr.ClientTenantId = @ClientTenantId)
          AND (@OutletId IS NULL OR pr.OutletId = @OutletId OR pr.OutletId IS NULL)
        ORDER BY pr.IsDefault DESC, pr.PrintType, pr.RouteName;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Upsert without @PaperProfile. Its INSERT and UPDATE leave the column out, so the
        // procedure no longer depends on it. Copies clamping, the outlet check and default
        // clearing work as in the Up version.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertPrintRoute
    @Id int = 0,
    @ClientTenantId int = NULL,
    @OutletId int = NULL,
    @RouteName nvarchar(120),
    @PrintType nvarchar(40),
    @PrinterName nvarchar(160),
    @ConnectionType nvarchar(40),
    @Address nvarchar(250),
    @Copies int,
    @IsDefault bit,
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Copies = CASE WHEN @Copies IS NULL OR @Copies < 1 THEN 1 WHEN @Copies > 10 THEN 10 ELSE @Copies END;

        IF @OutletId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id = @OutletId AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
            THROW 51000, 'Selected outlet was not found for this client.', 1;

        IF @IsDefault = 1
        BEGIN
            UPDATE dbo.PrintRoutes
            SET IsDefault = 0, UpdatedAt = SYSUTCDATETIME()
            WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
              AND ISNULL(OutletId, 0) = ISNULL(@OutletId, 0)
              AND PrintType = @PrintType
              AND Id <> ISNULL(@Id, 0);
        END

        IF @Id > 0
        BEGIN
            UPDATE dbo.PrintRoutes
            SET OutletId = @OutletId,
                RouteName = LTRIM(RTRIM(@RouteName)),
                PrintType = LTRIM(RTRIM(@PrintType)),
                PrinterName = LTRIM(RTRIM(@PrinterName)),
                ConnectionType = LTRIM(RTRIM(@ConnectionType)),
                Address = COALESCE(@Address, ''),
                Copies = @Copies,
                IsDefault = @IsDefault,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);
        END
        ELSE
        BEGIN
            INSERT INTO dbo.PrintRoutes
                (ClientTenantId, OutletId, RouteName, PrintType, PrinterName, ConnectionType, Address, Copies, IsDefault, IsActive, UpdatedAt)
            VALUES
                (@ClientTenantId, @OutletId, LTRIM(RTRIM(@RouteName)), LTRIM(RTRIM(@PrintType)), LTRIM(RTRIM(@PrinterName)), LTRIM(RTRIM(@ConnectionType)),
                 COALESCE(@Address, ''), @Copies, @IsDefault, @IsActive, SYSUTCDATETIME());
            SET @Id = SCOPE_IDENTITY();
        END

        SELECT pr.Id,
               pr.OutletId,
               ISNULL(o.Name, CASE WHEN pr.OutletId IS NULL THEN 'All outlets' ELSE '' END) AS OutletName,
               pr.RouteName,
               pr.PrintType,
               pr.PrinterName,
               pr.ConnectionType,
               pr.Address,
               pr.Copies,
               pr.IsDefault,
               pr.IsActive
        FROM dbo.PrintRoutes pr
        LEFT JOIN dbo.Outlets o ON o.Id = pr.OutletId
        WHERE pr.Id = @Id;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // Dropped only after every restored procedure has been redefined without this column.
        migrationBuilder.DropColumn(
            name: "PaperProfile",
            table: "PrintRoutes");
    }
}
