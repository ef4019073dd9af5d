/*
 * Adds a nullable per-customer redemption cap to discount coupons and carries the older single-use
 * flag into it. Down drops only the new column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260621201500_AddCouponPerCustomerLimit")]
public partial class AddCouponPerCustomerLimit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.DiscountCoupons', 'MaxRedemptionsPerCustomer') IS NULL
            BEGIN
                ALTER TABLE dbo.DiscountCoupons ADD MaxRedemptionsPerCustomer int NULL;
            END;
            """);

        // Coupons with SingleUsePerCustomer = 1 get a cap of 1, while other coupons stay NULL,
        // meaning no cap. Rows that already hold a cap are not touched on a rerun.
        migrationBuilder.Sql(
            """
            UPDATE dbo.DiscountCoupons
            SET MaxRedemptionsPerCustomer = 1
            WHERE SingleUsePerCustomer = 1
              AND MaxRedemptionsPerCustomer IS NULL;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // No default constraint was created for this column, so it can be dropped directly.
        migrationBuilder.Sql(
            """
            IF COL_LENGTH('dbo.DiscountCoupons', 'MaxRedemptionsPerCustomer') IS NOT NULL
                ALTER TABLE dbo.DiscountCoupons DROP COLUMN MaxRedemptionsPerCustomer;
            """);
    }
}
