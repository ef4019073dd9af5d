/*
 * Adds a nullable tenant column to categories, products and product variants, fills variant
 * tenants from their parent products, and indexes the new columns. It then installs a stored
 * procedure that replaces a menu's category and product assignments, limited to one tenant's items
 * when a tenant id is passed. Each schema step checks whether its column or index already exists,
 * so rerunning it does not fail.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Entity Framework applies migrations in the order of this id and ties this one to
    /// PosDbContext.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260501110000_AddTenantScopeToItemMasters")]
    public class AddTenantScopeToItemMasters : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH gives NULL when the column is absent. The columns are nullable, so
            // existing rows need no value.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Categories', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.Categories ADD ClientTenantId int NULL;
IF COL_LENGTH('dbo.Products', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.Products ADD ClientTenantId int NULL;
IF COL_LENGTH('dbo.ProductVariants', 'ClientTenantId') IS NULL
    ALTER TABLE dbo.ProductVariants ADD ClientTenantId int NULL;
");

            // A variant takes its product's tenant, so a variant of product 7 with tenant 3 gets
            // 3. A variant stays NULL while its product is NULL.
            migrationBuilder.Sql(@"
UPDATE pv
SET ClientTenantId = p.ClientTenantId
FROM dbo.ProductVariants pv
INNER JOIN dbo.Products p ON p.Id = pv.ProductId
WHERE pv.ClientTenantId IS NULL;
");

            // Matching sys.indexes by both index name and table keeps a rerun from creating
            // duplicate indexes.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Categories_ClientTenantId' AND object_id = OBJECT_ID('dbo.Categories'))
    CREATE INDEX IX_Categories_ClientTenantId ON dbo.Categories(ClientTenantId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Products_ClientTenantId' AND object_id = OBJECT_ID('dbo.Products'))
    CREATE INDEX IX_Products_ClientTenantId ON dbo.Products(ClientTenantId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ProductVariants_ClientTenantId' AND object_id = OBJECT_ID('dbo.ProductVariants'))
    CREATE INDEX IX_ProductVariants_ClientTenantId ON dbo.ProductVariants(ClientTenantId);
");

            // A NULL tenant skips every tenant filter. Ids that do not parse, do not exist or
            // belong to another tenant drop out without error. Order numbers follow ascending id,
            // so "9,2" gives 2 the first place. A NULL list clears that menu's entries. The catch
            // rolls back both deletes and inserts and rethrows.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveMenuAssignments
    @MenuId int,
    @CategoryIds nvarchar(max),
    @ProductIds nvarchar(max),
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NOT EXISTS (
            SELECT 1
            FROM dbo.Menus m
            INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
            WHERE m.Id = @MenuId AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
        )
            THROW 51013, 'Catalog was not found for this client.', 1;

        DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
        DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

        INSERT INTO @Categories (CategoryId)
        SELECT DISTINCT c.Id
        FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',') AS split
        INNER JOIN dbo.Categories c ON c.Id = TRY_CONVERT(int, split.value)
        WHERE (@ClientTenantId IS NULL OR c.ClientTenantId = @ClientTenantId);

        INSERT INTO @Products (ProductId)
        SELECT DISTINCT p.Id
        FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',') AS split
        INNER JOIN dbo.Products p ON p.Id = TRY_CONVERT(int, split.value)
        WHERE (@ClientTenantId IS NULL OR p.ClientTenantId = @ClientTenantId);

        DELETE FROM dbo.MenuCategories WHERE MenuId = @MenuId;
        DELETE FROM dbo.MenuProducts WHERE MenuId = @MenuId;

        INSERT INTO dbo.MenuCategories (MenuId, CategoryId, DisplayOrder, IsActive)
        SELECT @MenuId, CategoryId, ROW_NUMBER() OVER (ORDER BY CategoryId), 1
        FROM @Categories;

        INSERT INTO dbo.MenuProducts (MenuId, ProductId, PriceOverride, DisplayOrder, IsAvailable)
        SELECT @MenuId, ProductId, NULL, ROW_NUMBER() OVER (ORDER BY ProductId), 1
        FROM @Products;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
