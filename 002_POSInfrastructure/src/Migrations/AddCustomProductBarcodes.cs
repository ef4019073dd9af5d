/*
 * Adds a CustomBarcode text column to Products and ProductVariants, and makes non-empty values
 * unique within each tenant through filtered unique indexes. Every statement first checks the
 * catalog (COL_LENGTH, sys.indexes, sys.default_constraints), so Up and Down can run on a database
 * where part of the change already exists or is already gone. Down works in the reverse order of
 * Up: indexes first, then default constraints, then columns, because SQL Server refuses to drop a
 * column that an index or default constraint still depends on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260702221000_AddCustomProductBarcodes")]
    public class AddCustomProductBarcodes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL with a named default of '', so rows that already exist are
            // filled with an empty string when it is added; the fixed constraint name is what Down
            // later looks up to drop it.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NULL
                    ALTER TABLE dbo.Products ADD CustomBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_Products_CustomBarcode DEFAULT N'';
                """);

            // Same as for products, with a separate named default constraint for the variants
            // table.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NULL
                    ALTER TABLE dbo.ProductVariants ADD CustomBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_ProductVariants_CustomBarcode DEFAULT N'';
                """);

            // Must follow the column additions because it indexes CustomBarcode. The filter leaves
            // out empty codes and rows without a tenant, so any number of rows may keep the
            // default ''. For example, two products of tenant 5 may both hold '', but only one may
            // hold 'ABC'.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    CREATE UNIQUE INDEX IX_Products_ClientTenantId_CustomBarcode
                    ON dbo.Products(ClientTenantId, CustomBarcode)
                    WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
                """);

            // This index is separate from the product index, so these indexes do not stop a
            // product and a variant of the same tenant from having the same code.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_CustomBarcode
                    ON dbo.ProductVariants(ClientTenantId, CustomBarcode)
                    WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the variant index and the product index before their columns, and each default
            // constraint before its column. Every drop is guarded, so a rerun or a partly reverted
            // database does not raise an error.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    DROP INDEX IX_ProductVariants_ClientTenantId_CustomBarcode ON dbo.ProductVariants;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    DROP INDEX IX_Products_ClientTenantId_CustomBarcode ON dbo.Products;

                IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NOT NULL
                BEGIN
                    IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_CustomBarcode')
                        ALTER TABLE dbo.ProductVariants DROP CONSTRAINT DF_ProductVariants_CustomBarcode;

                    ALTER TABLE dbo.ProductVariants DROP COLUMN CustomBarcode;
                END;

                IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NOT NULL
                BEGIN
                    IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_CustomBarcode')
                        ALTER TABLE dbo.Products DROP CONSTRAINT DF_Products_CustomBarcode;

                    ALTER TABLE dbo.Products DROP COLUMN CustomBarcode;
                END;
                """);
        }
    }
}
