/*
 * Lets a discount coupon name several outlets by adding a comma-separated outlet id text column,
 * seeded from the existing single OutletId. Down drops the column's default constraint and then
 * the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621194500_AddCouponMultiOutletScope")]
public partial class AddCouponMultiOutletScope : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.DiscountCoupons', 'OutletIdsCsv') IS NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons ADD OutletIdsCsv nvarchar(400) NOT NULL CONSTRAINT DF_DiscountCoupons_OutletIdsCsv DEFAULT N'';
            END;
            """);

        // Runs as a separate migration command, so the new column already exists when this
        // statement runs. Only blank values are filled: a coupon with OutletId 7 gets "7", rows
        // without an outlet keep the empty default, and a rerun leaves values that are already
        // set.
        migrationBuilder.Sql(
            """
            UPDATE dbo.DiscountCoupons
            SET OutletIdsCsv = CONVERT(nvarchar(20), OutletId)
            WHERE OutletId IS NOT NULL
              AND (OutletIdsCsv IS NULL OR LTRIM(RTRIM(OutletIdsCsv)) = N'');
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.DiscountCoupons', 'OutletIdsCsv') IS NOT NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons DROP CONSTRAINT IF EXISTS DF_DiscountCoupons_OutletIdsCsv;
                ALTER TABLE dbo.DiscountCoupons DROP COLUMN OutletIdsCsv;
            END;
            """);
    }
}
