/*
 * Adds optional birth and anniversary dates to customers as nullable datetime2 columns, with no
 * backfill, and removes them on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621204500_AddCustomerMarketingDates")]
public partial class AddCustomerMarketingDates : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each ALTER is guarded by COL_LENGTH, so a rerun skips any column already present.
        // Because the columns are nullable, existing rows need no default.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.Customers', 'DateOfBirth') IS NULL
                ALTER TABLE dbo.Customers ADD DateOfBirth datetime2 NULL;

            IF COL_LENGTH('dbo.Customers', 'AnniversaryDate') IS NULL
                ALTER TABLE dbo.Customers ADD AnniversaryDate datetime2 NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // With no default constraints to remove, the columns drop directly, in the reverse order
        // of Up.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.Customers', 'AnniversaryDate') IS NOT NULL
                ALTER TABLE dbo.Customers DROP COLUMN AnniversaryDate;

            IF COL_LENGTH('dbo.Customers', 'DateOfBirth') IS NOT NULL
                ALTER TABLE dbo.Customers DROP COLUMN DateOfBirth;
            """);
    }
}
