/*
 * Adds TaxRate and TaxAmount snapshot columns to invoice lines and fills them for existing lines
 * from the product's current rate. Each step checks the catalog first, so Up can rerun over a
 * partly migrated database. Down reverses the steps, dropping the index first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260504113000_AddInvoiceItemTaxSnapshot")]
public class AddInvoiceItemTaxSnapshot : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both columns are NOT NULL with a default of 0. That default fills existing rows and is
        // the marker the backfill looks for.
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxRate') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD TaxRate DECIMAL(9,2) NOT NULL CONSTRAINT DF_InvoiceItems_TaxRate DEFAULT(0);
END;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxAmount') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD TaxAmount DECIMAL(18,2) NOT NULL CONSTRAINT DF_InvoiceItems_TaxAmount DEFAULT(0);
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_InvoiceId_TaxRate' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    CREATE INDEX IX_InvoiceItems_InvoiceId_TaxRate ON dbo.InvoiceItems(InvoiceId, TaxRate);
");

        // TaxAmount is LineTotal times the rate over 100, rounded to 2 places: a 200.00 line at 5%
        // gives 10.00. Lines whose rate or amount is already non-zero are skipped, as are products
        // with no positive rate, so rerunning does not overwrite stored values.
        migrationBuilder.Sql(@"
UPDATE ii
SET TaxRate = ISNULL(p.TaxRate, 0),
    TaxAmount = ROUND(ISNULL(ii.LineTotal, 0) * ISNULL(p.TaxRate, 0) / 100.0, 2)
FROM dbo.InvoiceItems ii
INNER JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.TaxRate = 0
  AND ii.TaxAmount = 0
  AND ISNULL(p.TaxRate, 0) > 0;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_InvoiceId_TaxRate' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    DROP INDEX IX_InvoiceItems_InvoiceId_TaxRate ON dbo.InvoiceItems;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxAmount') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_TaxAmount;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN TaxAmount;
END;

IF COL_LENGTH(N'dbo.InvoiceItems', N'TaxRate') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_TaxRate;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN TaxRate;
END;
");
    }
}
