/*
 * Replaces the global unique barcode indexes on Products and ProductVariants with filtered unique
 * indexes on (ClientTenantId, Barcode). This lets different tenants use the same barcode. Down
 * restores the global indexes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260702213000_TenantScopedProductBarcodes")]
    public class TenantScopedProductBarcodes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each variant without a tenant first takes its parent product's ClientTenantId; the
            // index filter would otherwise leave it unchecked. A variant whose product also has no
            // tenant stays NULL and remains outside the uniqueness check. Then the global indexes
            // are dropped and the tenant-scoped ones are created. For example, tenants 1 and 2 may
            // both use '123', but a second '123' within tenant 1 makes an insert fail. Rows with
            // an empty barcode are never checked.
            migrationBuilder.Sql(
                """
                UPDATE pv
                SET ClientTenantId = p.ClientTenantId
                FROM dbo.ProductVariants pv
                INNER JOIN dbo.Products p ON p.Id = pv.ProductId
                WHERE pv.ClientTenantId IS NULL
                  AND p.ClientTenantId IS NOT NULL;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    DROP INDEX IX_Products_Barcode ON dbo.Products;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    DROP INDEX IX_ProductVariants_Barcode ON dbo.ProductVariants;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    CREATE UNIQUE INDEX IX_Products_ClientTenantId_Barcode
                    ON dbo.Products(ClientTenantId, Barcode)
                    WHERE Barcode <> '' AND ClientTenantId IS NOT NULL;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_Barcode
                    ON dbo.ProductVariants(ClientTenantId, Barcode)
                    WHERE Barcode <> '' AND ClientTenantId IS NOT NULL;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the tenant-scoped indexes and rebuilds the global ones on Barcode alone. If
            // two tenants share a non-empty barcode by then, CREATE UNIQUE INDEX raises an error
            // and the migration stops. The tenant ids that Up copied onto variants are not
            // cleared.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    DROP INDEX IX_Products_ClientTenantId_Barcode ON dbo.Products;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    DROP INDEX IX_ProductVariants_ClientTenantId_Barcode ON dbo.ProductVariants;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_Barcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    CREATE UNIQUE INDEX IX_Products_Barcode
                    ON dbo.Products(Barcode)
                    WHERE Barcode <> '';

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_Barcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    CREATE UNIQUE INDEX IX_ProductVariants_Barcode
                    ON dbo.ProductVariants(Barcode)
                    WHERE Barcode <> '';
                """);
        }
    }
}
