/*
 * Adds a non-null bit column RequireHsnForGstBilling to dbo.ClientTenants with a named default of
 * 0, and Down removes it again. Each direction first checks COL_LENGTH, so running it against a
 * database already in the target state changes nothing.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260628110000_AddHsnBillingPolicy")]
    public class AddHsnBillingPolicy : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column needs the default so that existing tenant rows get 0 (false) when
            // it is added. Naming the constraint lets Down drop it by name.
            migrationBuilder.Sql(
                @"IF COL_LENGTH('dbo.ClientTenants', 'RequireHsnForGstBilling') IS NULL
BEGIN
    ALTER TABLE dbo.ClientTenants
    ADD RequireHsnForGstBilling bit NOT NULL
        CONSTRAINT DF_ClientTenants_RequireHsnForGstBilling DEFAULT (0);
END;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a column that a default constraint still references, so
            // the constraint is dropped first.
            migrationBuilder.Sql(
                @"IF COL_LENGTH('dbo.ClientTenants', 'RequireHsnForGstBilling') IS NOT NULL
BEGIN
    ALTER TABLE dbo.ClientTenants DROP CONSTRAINT IF EXISTS DF_ClientTenants_RequireHsnForGstBilling;
    ALTER TABLE dbo.ClientTenants DROP COLUMN RequireHsnForGstBilling;
END;");
        }
    }
}
