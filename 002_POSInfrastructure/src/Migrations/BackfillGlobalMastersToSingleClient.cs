/*
 * Assigns categories, products and product variants that have no client tenant to the sole active
 * client tenant, and only when exactly one active client exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260507145000_BackfillGlobalMastersToSingleClient")]
public class BackfillGlobalMastersToSingleClient : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // MIN(Id) alone is not enough, so the count check guards it. With two active clients the
        // count is 2, nothing is updated, and rows with a NULL tenant stay NULL. Rows that already
        // have a tenant are never touched.
        migrationBuilder.Sql("""
            DECLARE @OnlyClientId int;

            SELECT @OnlyClientId = MIN(Id)
            FROM dbo.ClientTenants
            WHERE IsActive = 1;

            IF (SELECT COUNT(1) FROM dbo.ClientTenants WHERE IsActive = 1) = 1
               AND @OnlyClientId IS NOT NULL
            BEGIN
                UPDATE dbo.Categories
                SET ClientTenantId = @OnlyClientId
                WHERE ClientTenantId IS NULL;

                UPDATE dbo.Products
                SET ClientTenantId = @OnlyClientId
                WHERE ClientTenantId IS NULL;

                UPDATE dbo.ProductVariants
                SET ClientTenantId = @OnlyClientId
                WHERE ClientTenantId IS NULL;
            END
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Data seed repair: client assignment is intentionally not reversed.
    }
}
