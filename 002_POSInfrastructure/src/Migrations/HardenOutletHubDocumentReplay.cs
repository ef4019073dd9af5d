/*
 * Links invoices and shift sessions to the hub operation that created them. Both tables get a
 * nullable SourceOperationId with a unique index over non-null values. Each step first checks
 * whether its column or index already exists, and Down undoes the steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260723190000_HardenOutletHubDocumentReplay")]
public class HardenOutletHubDocumentReplay : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.Invoices', N'SourceOperationId') IS NULL
    ALTER TABLE dbo.Invoices ADD SourceOperationId uniqueidentifier NULL;
IF COL_LENGTH(N'dbo.ShiftSessions', N'SourceOperationId') IS NULL
    ALTER TABLE dbo.ShiftSessions ADD SourceOperationId uniqueidentifier NULL;");

        // This runs as a separate batch, so the columns added above exist when CREATE INDEX is
        // compiled. Because of the filter, any number of rows can have no operation id, but a
        // given id can appear on only one invoice and one shift session.
        migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_SourceOperationId')
    CREATE UNIQUE INDEX UX_Invoices_SourceOperationId ON dbo.Invoices(SourceOperationId) WHERE SourceOperationId IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.ShiftSessions') AND name=N'UX_ShiftSessions_SourceOperationId')
    CREATE UNIQUE INDEX UX_ShiftSessions_SourceOperationId ON dbo.ShiftSessions(SourceOperationId) WHERE SourceOperationId IS NOT NULL;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.Invoices') AND name=N'UX_Invoices_SourceOperationId')
    DROP INDEX UX_Invoices_SourceOperationId ON dbo.Invoices;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.ShiftSessions') AND name=N'UX_ShiftSessions_SourceOperationId')
    DROP INDEX UX_ShiftSessions_SourceOperationId ON dbo.ShiftSessions;");

        // The indexes are dropped in the batch before this one, because SQL Server will not drop a
        // column that an index still uses.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.Invoices', N'SourceOperationId') IS NOT NULL
    ALTER TABLE dbo.Invoices DROP COLUMN SourceOperationId;
IF COL_LENGTH(N'dbo.ShiftSessions', N'SourceOperationId') IS NOT NULL
    ALTER TABLE dbo.ShiftSessions DROP COLUMN SourceOperationId;");
    }
}
