/*
 * Adds a GstType column to each invoice line and fills it from the line's product, so a line keeps
 * the GST type it was billed under. Up creates the column and its index before the backfill, which
 * needs the column to exist. Down drops the index and the default constraint before the column,
 * since SQL Server will not drop a column they still depend on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260504114500_AddInvoiceItemGstTypeSnapshot")]
public class AddInvoiceItemGstTypeSnapshot : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.InvoiceItems', N'GstType') IS NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems
    ADD GstType NVARCHAR(30) NOT NULL CONSTRAINT DF_InvoiceItems_GstType DEFAULT(N'CGST + SGST');
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_GstType' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    CREATE INDEX IX_InvoiceItems_GstType ON dbo.InvoiceItems(GstType);
");

        // Only lines still holding the default are changed, and only when the product's trimmed
        // type is non-blank and differs from it. For example, a product type of ' IGST ' is stored
        // as 'IGST'.
        migrationBuilder.Sql(@"
UPDATE ii
SET GstType = ISNULL(NULLIF(LTRIM(RTRIM(p.GstType)), N''), N'CGST + SGST')
FROM dbo.InvoiceItems ii
INNER JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.GstType = N'CGST + SGST'
  AND ISNULL(NULLIF(LTRIM(RTRIM(p.GstType)), N''), N'CGST + SGST') <> N'CGST + SGST';
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_InvoiceItems_GstType' AND object_id = OBJECT_ID(N'dbo.InvoiceItems'))
    DROP INDEX IX_InvoiceItems_GstType ON dbo.InvoiceItems;

IF COL_LENGTH(N'dbo.InvoiceItems', N'GstType') IS NOT NULL
BEGIN
    ALTER TABLE dbo.InvoiceItems DROP CONSTRAINT IF EXISTS DF_InvoiceItems_GstType;
    ALTER TABLE dbo.InvoiceItems DROP COLUMN GstType;
END;
");
    }
}
