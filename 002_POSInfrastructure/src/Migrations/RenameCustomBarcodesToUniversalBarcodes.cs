/*
 * Renames the CustomBarcode columns on Products and ProductVariants to UniversalBarcode, and
 * renames their default constraints and tenant-scoped unique indexes with them. Down renames
 * everything back. The old indexes are dropped before the rename and rebuilt under the new names
 * afterwards. Every step checks the catalog first, so a rerun, or a database where CustomBarcode
 * never existed, still ends with a UniversalBarcode column, its default and its index. sp_rename
 * keeps the data in the column, so existing barcode values carry over.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260702223000_RenameCustomBarcodesToUniversalBarcodes")]
    public class RenameCustomBarcodesToUniversalBarcodes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old indexes are removed so the indexes rebuilt at the end carry only
            // UniversalBarcode names.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    DROP INDEX IX_ProductVariants_ClientTenantId_CustomBarcode ON dbo.ProductVariants;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    DROP INDEX IX_Products_ClientTenantId_CustomBarcode ON dbo.Products;
                """);

            // A rename happens only when UniversalBarcode is absent and CustomBarcode is present.
            // If both columns already exist, neither is touched.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NULL AND COL_LENGTH('dbo.Products', 'CustomBarcode') IS NOT NULL
                    EXEC sp_rename 'dbo.Products.CustomBarcode', 'UniversalBarcode', 'COLUMN';

                IF COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NULL AND COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NOT NULL
                    EXEC sp_rename 'dbo.ProductVariants.CustomBarcode', 'UniversalBarcode', 'COLUMN';
                """);

            // This covers the case where nothing was renamed, for example when CustomBarcode was
            // never added. A fresh column is created and every row gets ''. After a successful
            // rename the COL_LENGTH check is not null, so this step does nothing.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NULL
                    ALTER TABLE dbo.Products ADD UniversalBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_Products_UniversalBarcode DEFAULT N'';

                IF COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NULL
                    ALTER TABLE dbo.ProductVariants ADD UniversalBarcode NVARCHAR(64) NOT NULL CONSTRAINT DF_ProductVariants_UniversalBarcode DEFAULT N'';
                """);

            // Renaming a column does not rename its default constraint, so the constraints are
            // renamed here. When step 112 created the column, DF_..._UniversalBarcode already
            // exists and DF_..._CustomBarcode does not, so nothing runs.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_CustomBarcode')
                    EXEC sp_rename 'DF_Products_CustomBarcode', 'DF_Products_UniversalBarcode';

                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_CustomBarcode')
                    EXEC sp_rename 'DF_ProductVariants_CustomBarcode', 'DF_ProductVariants_UniversalBarcode';
                """);

            // Rebuilds the filtered unique indexes on the renamed column with the same rule as
            // before: a non-empty barcode is unique within a tenant, and rows with '' or without a
            // tenant are not checked.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    CREATE UNIQUE INDEX IX_Products_ClientTenantId_UniversalBarcode
                    ON dbo.Products(ClientTenantId, UniversalBarcode)
                    WHERE UniversalBarcode <> '' AND ClientTenantId IS NOT NULL;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode
                    ON dbo.ProductVariants(ClientTenantId, UniversalBarcode)
                    WHERE UniversalBarcode <> '' AND ClientTenantId IS NOT NULL;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down follows Up in reverse: it drops the UniversalBarcode indexes before renaming
            // the column they cover.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    DROP INDEX IX_ProductVariants_ClientTenantId_UniversalBarcode ON dbo.ProductVariants;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_UniversalBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    DROP INDEX IX_Products_ClientTenantId_UniversalBarcode ON dbo.Products;
                """);

            // A UniversalBarcode column that Up created from scratch is also renamed here, so Down
            // leaves a CustomBarcode column either way.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.Products', 'CustomBarcode') IS NULL AND COL_LENGTH('dbo.Products', 'UniversalBarcode') IS NOT NULL
                    EXEC sp_rename 'dbo.Products.UniversalBarcode', 'CustomBarcode', 'COLUMN';

                IF COL_LENGTH('dbo.ProductVariants', 'CustomBarcode') IS NULL AND COL_LENGTH('dbo.ProductVariants', 'UniversalBarcode') IS NOT NULL
                    EXEC sp_rename 'dbo.ProductVariants.UniversalBarcode', 'CustomBarcode', 'COLUMN';
                """);

            // Puts back the DF_..._CustomBarcode names, which AddCustomProductBarcodes.Down looks
            // up when it drops the defaults.
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_Products_UniversalBarcode')
                    EXEC sp_rename 'DF_Products_UniversalBarcode', 'DF_Products_CustomBarcode';

                IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = N'DF_ProductVariants_UniversalBarcode')
                    EXEC sp_rename 'DF_ProductVariants_UniversalBarcode', 'DF_ProductVariants_CustomBarcode';
                """);

            // Rebuilds indexes with the same names and definitions that AddCustomProductBarcodes
            // creates, so that migration's Down can find and drop them.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Products_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.Products'))
                    CREATE UNIQUE INDEX IX_Products_ClientTenantId_CustomBarcode
                    ON dbo.Products(ClientTenantId, CustomBarcode)
                    WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;

                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ProductVariants_ClientTenantId_CustomBarcode' AND object_id = OBJECT_ID(N'dbo.ProductVariants'))
                    CREATE UNIQUE INDEX IX_ProductVariants_ClientTenantId_CustomBarcode
                    ON dbo.ProductVariants(ClientTenantId, CustomBarcode)
                    WHERE CustomBarcode <> '' AND ClientTenantId IS NOT NULL;
                """);
        }
    }
}
