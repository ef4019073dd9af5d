/*
 * Adds a TableCode column to ParkedBills on Up and removes it on Down, with each step guarded so a
 * repeat run does nothing.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
[Migration("20260715104500_AddParkedBillTableCode")]
public class AddParkedBillTableCode : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing bills get an empty-string code through the named default constraint.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH(N'dbo.ParkedBills', N'TableCode') IS NULL
                ALTER TABLE dbo.ParkedBills ADD TableCode nvarchar(40) NOT NULL CONSTRAINT DF_ParkedBills_TableCode DEFAULT N'';
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The default constraint is dropped before the column because SQL Server blocks dropping a
        // column that still has one.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH(N'dbo.ParkedBills', N'TableCode') IS NOT NULL
            BEGIN
                IF OBJECT_ID(N'dbo.DF_ParkedBills_TableCode', N'D') IS NOT NULL
                    ALTER TABLE dbo.ParkedBills DROP CONSTRAINT DF_ParkedBills_TableCode;

                ALTER TABLE dbo.ParkedBills DROP COLUMN TableCode;
            END;
            """);
    }
}
