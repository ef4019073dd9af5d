/*
 * Makes invoice numbers unique per tenant and outlet instead of globally. It also replaces two
 * stored procedures: one hands out the next invoice or KOT number for an outlet, and the other
 * lists each outlet's series settings with a preview of the next numbers. Both use the same rules
 * to turn a reset frequency into a period key, a date token into a slice of today's yyyyMMdd
 * string, and a counter into zero-padded digits. As a result, the preview matches what the
 * generator issues for counters that fit the padding and are not already taken.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// These attributes bind the migration to PosDbContext and give EF Core the id under which it is
/// recorded as applied.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260720153000_ScopeInvoiceNumberAndRepairSeries")]
public class ScopeInvoiceNumberAndRepairSeries : Migration
{
    /// <summary>
    /// The period key is yyyyMMdd for Daily, yyyyMM for Monthly and yyyy for Yearly. Any other
    /// frequency has no key, so the counter never resets and the stored key stays unchanged. The
    /// counter restarts at 1 only when a stored key exists and differs from today's; a NULL stored
    /// key is simply filled in. The number is the prefix, then '-' and the date slice if the token
    /// is known, then '-' and the counter padded to the configured width. For example, prefix INV,
    /// token dd, padding 4 and counter 7 give INV-&lt;day&gt;-0007, or INV-0007 with an unknown
    /// token.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both older invoice-number indexes are dropped if present, under either name, and the IF
        // guards make each statement a no-op on rerun. The new unique index lets two outlets or
        // tenants issue the same number but still rejects a repeat within one outlet of one
        // tenant.
        migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_InvoiceNumber')\n    DROP INDEX UX_Invoices_InvoiceNumber ON dbo.Invoices;\nIF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_InvoiceNumber')\n    DROP INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices;\nIF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_ClientTenantId_OutletId_InvoiceNumber')\n    CREATE UNIQUE INDEX IX_Invoices_ClientTenantId_OutletId_InvoiceNumber\n        ON dbo.Invoices(ClientTenantId, OutletId, InvoiceNumber);");

        // Everything runs in one transaction. UPDLOCK and HOLDLOCK on the outlet's active settings
        // row make a second caller for the same outlet wait until this one commits, so no two
        // callers read the same counter. A NULL @ClientTenantId skips the outlet's tenant check. A
        // counter longer than the padding throws 51007; for example, padding 4 with counter 10000.
        // For invoices only, numbers already present at the outlet are skipped: with 7 and 8
        // taken, it returns 9 and stores 10. Any error rolls back and is rethrown, and the number
        // is returned as a one-row result after the commit.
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

        IF NOT EXISTS (SELECT 1 FROM dbo.Outlets WHERE Id=@OutletId AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId))
            THROW 51002, 'Outlet was not found for this client.', 1;

        IF NOT EXISTS (SELECT 1 FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK) WHERE OutletId=@OutletId AND IsActive=1)
            THROW 51005, 'Active invoice and KOT series settings were not found for this outlet.', 1;

        DECLARE @Prefix NVARCHAR(12), @NextNumber BIGINT, @Padding INT,
                @Digits NVARCHAR(20), @GeneratedNumber NVARCHAR(40),
                @DateToken NVARCHAR(50), @ResetFrequency NVARCHAR(50), @LastResetKey NVARCHAR(50),
                @DatePart NVARCHAR(8), @ResetKey NVARCHAR(12);
        DECLARE @Today DATE=CONVERT(DATE,SYSDATETIME());
        DECLARE @Date112 NVARCHAR(8)=CONVERT(NVARCHAR(8),@Today,112);

        IF UPPER(@SeriesType)=N'KOT'
        BEGIN
            SELECT @Prefix=KotPrefix,@NextNumber=NextKotNumber,@Padding=KotPadding,
                   @DateToken=KotDateToken,@ResetFrequency=ResetFrequency,@LastResetKey=LastKotResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51003, 'Active KOT series settings were not found for this outlet.', 1;
            SET @ResetKey=CASE @ResetFrequency WHEN N'Daily' THEN @Date112 WHEN N'Monthly' THEN LEFT(@Date112,6) WHEN N'Yearly' THEN LEFT(@Date112,4) END;
            IF @ResetKey IS NOT NULL AND ISNULL(@LastResetKey,@ResetKey)<>@ResetKey SET @NextNumber=1;
            SET @DatePart=CASE @DateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END;
            SET @Digits=CONVERT(NVARCHAR(20),@NextNumber);
            IF LEN(@Digits)>@Padding THROW 51007, 'KOT number exceeded the configured padding for this outlet.', 1;
            SET @GeneratedNumber=CONCAT(@Prefix,CASE WHEN @DatePart=N'' THEN N'' ELSE CONCAT(N'-',@DatePart) END,N'-',RIGHT(REPLICATE(N'0',@Padding)+@Digits,@Padding));
            UPDATE dbo.InvoiceSeriesSettings SET NextKotNumber=@NextNumber+1,LastKotResetKey=ISNULL(@ResetKey,LastKotResetKey),UpdatedAt=SYSUTCDATETIME()
            WHERE OutletId=@OutletId AND IsActive=1;
        END
        ELSE IF UPPER(@SeriesType)=N'INVOICE'
        BEGIN
            SELECT @Prefix=InvoicePrefix,@NextNumber=NextInvoiceNumber,@Padding=InvoicePadding,
                   @DateToken=InvoiceDateToken,@ResetFrequency=ResetFrequency,@LastResetKey=LastInvoiceResetKey
            FROM dbo.InvoiceSeriesSettings WITH (UPDLOCK,HOLDLOCK,ROWLOCK)
            WHERE OutletId=@OutletId AND IsActive=1;
            IF @NextNumber IS NULL THROW 51004, 'Active invoice series settings were not found for this outlet.', 1;
            SET @ResetKey=CASE @ResetFrequency WHEN N'Daily' THEN @Date112 WHEN N'Monthly' THEN LEFT(@Date112,6) WHEN N'Yearly' THEN LEFT(@Date112,4) END;
            IF @ResetKey IS NOT NULL AND ISNULL(@LastResetKey,@ResetKey)<>@ResetKey SET @NextNumber=1;
            SET @DatePart=CASE @DateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END;

            WHILE 1=1
            BEGIN
                SET @Digits=CONVERT(NVARCHAR(20),@NextNumber);
                IF LEN(@Digits)>@Padding THROW 51007, 'Invoice number exceeded the configured padding for this outlet.', 1;
                SET @GeneratedNumber=CONCAT(@Prefix,CASE WHEN @DatePart=N'' THEN N'' ELSE CONCAT(N'-',@DatePart) END,N'-',RIGHT(REPLICATE(N'0',@Padding)+@Digits,@Padding));
                IF NOT EXISTS (SELECT 1 FROM dbo.Invoices WITH (UPDLOCK,HOLDLOCK) WHERE OutletId=@OutletId AND InvoiceNumber=@GeneratedNumber)
                    BREAK;
                SET @NextNumber=@NextNumber+1;
            END

            UPDATE dbo.InvoiceSeriesSettings SET NextInvoiceNumber=@NextNumber+1,LastInvoiceResetKey=ISNULL(@ResetKey,LastInvoiceResetKey),UpdatedAt=SYSUTCDATETIME()
            WHERE OutletId=@OutletId AND IsActive=1;
        END
        ELSE THROW 51006, 'Unsupported series type.', 1;

        COMMIT TRANSACTION;
        SELECT @GeneratedNumber AS GeneratedNumber;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;".Replace("\r\n", "\n"));

        // Read-only listing of every outlet's series settings, optionally for one tenant, ordered
        // by outlet name. The n, d and p applies recompute, without writing anything, what the
        // generator would use today: a due reset shows 1, the date token becomes its slice, and
        // the counter is zero-padded. Unlike the generator, a counter wider than the padding is
        // shown in full instead of raising an error, and numbers already used are not skipped. The
        // Replace calls turn CRLF into LF, so the stored procedure text is the same whatever line
        // endings this source file has.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetInvoiceSeriesSettings
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Today date=CONVERT(date,SYSDATETIME());
    DECLARE @Date112 nvarchar(8)=CONVERT(nvarchar(8),@Today,112);
    DECLARE @DailyKey nvarchar(12)=@Date112;
    DECLARE @MonthlyKey nvarchar(12)=LEFT(@Date112,6);
    DECLARE @YearlyKey nvarchar(12)=CONVERT(nvarchar(4),YEAR(@Today));

    SELECT s.Id,s.OutletId,o.Name OutletName,o.Code OutletCode,
           s.InvoicePrefix,s.InvoiceDateToken,n.InvoiceNextNumber NextInvoiceNumber,s.InvoicePadding,
           s.KotPrefix,s.KotDateToken,n.KotNextNumber NextKotNumber,s.KotPadding,s.ResetFrequency,s.IsActive,
           CONCAT(s.InvoicePrefix,CASE WHEN d.InvoiceDatePart=N'' THEN N'' ELSE CONCAT(N'-',d.InvoiceDatePart) END,N'-',p.InvoiceNumberText) InvoicePreview,
           CONCAT(s.KotPrefix,CASE WHEN d.KotDatePart=N'' THEN N'' ELSE CONCAT(N'-',d.KotDatePart) END,N'-',p.KotNumberText) KotPreview
    FROM dbo.InvoiceSeriesSettings s
    INNER JOIN dbo.Outlets o ON o.Id=s.OutletId
    CROSS APPLY (SELECT
        CASE WHEN s.ResetFrequency=N'Daily' AND ISNULL(s.LastInvoiceResetKey,@DailyKey)<>@DailyKey THEN 1 WHEN s.ResetFrequency=N'Monthly' AND ISNULL(s.LastInvoiceResetKey,@MonthlyKey)<>@MonthlyKey THEN 1 WHEN s.ResetFrequency=N'Yearly' AND ISNULL(s.LastInvoiceResetKey,@YearlyKey)<>@YearlyKey THEN 1 ELSE s.NextInvoiceNumber END,
        CASE WHEN s.ResetFrequency=N'Daily' AND ISNULL(s.LastKotResetKey,@DailyKey)<>@DailyKey THEN 1 WHEN s.ResetFrequency=N'Monthly' AND ISNULL(s.LastKotResetKey,@MonthlyKey)<>@MonthlyKey THEN 1 WHEN s.ResetFrequency=N'Yearly' AND ISNULL(s.LastKotResetKey,@YearlyKey)<>@YearlyKey THEN 1 ELSE s.NextKotNumber END
    ) n(InvoiceNextNumber,KotNextNumber)
    CROSS APPLY (SELECT
        CASE s.InvoiceDateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END,
        CASE s.KotDateToken WHEN N'yyyyMMdd' THEN @Date112 WHEN N'yyMMdd' THEN RIGHT(@Date112,6) WHEN N'yyyyMM' THEN LEFT(@Date112,6) WHEN N'yyMM' THEN SUBSTRING(@Date112,3,4) WHEN N'yyyy' THEN LEFT(@Date112,4) WHEN N'yy' THEN SUBSTRING(@Date112,3,2) WHEN N'MMdd' THEN RIGHT(@Date112,4) WHEN N'dd' THEN RIGHT(@Date112,2) ELSE N'' END
    ) d(InvoiceDatePart,KotDatePart)
    CROSS APPLY (SELECT
        CASE WHEN LEN(CONVERT(nvarchar(20),n.InvoiceNextNumber))>=s.InvoicePadding THEN CONVERT(nvarchar(20),n.InvoiceNextNumber) ELSE RIGHT(REPLICATE(N'0',s.InvoicePadding)+CONVERT(nvarchar(20),n.InvoiceNextNumber),s.InvoicePadding) END,
        CASE WHEN LEN(CONVERT(nvarchar(20),n.KotNextNumber))>=s.KotPadding THEN CONVERT(nvarchar(20),n.KotNextNumber) ELSE RIGHT(REPLICATE(N'0',s.KotPadding)+CONVERT(nvarchar(20),n.KotNextNumber),s.KotPadding) END
    ) p(InvoiceNumberText,KotNumberText)
    WHERE (@ClientTenantId IS NULL OR s.ClientTenantId=@ClientTenantId)
    ORDER BY o.Name;
END;".Replace("\r\n", "\n"));
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drops the composite unique index and restores a plain, non-unique index on InvoiceNumber
        // alone; both procedures keep the definitions Up gave them.
        migrationBuilder.Sql("IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_ClientTenantId_OutletId_InvoiceNumber')\n    DROP INDEX IX_Invoices_ClientTenantId_OutletId_InvoiceNumber ON dbo.Invoices;\nIF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'IX_Invoices_InvoiceNumber')\n    CREATE INDEX IX_Invoices_InvoiceNumber ON dbo.Invoices(InvoiceNumber);");
    }
}
