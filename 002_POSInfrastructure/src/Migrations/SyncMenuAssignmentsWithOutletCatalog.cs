/*
 * Installs three SQL Server stored procedures for owner-admin menu management, all scoped to a
 * menu's outlet and that outlet's client tenant. The menu listing counts only categories and
 * products that are active and belong to the outlet's tenant. The assignment reader first deletes
 * menu links that fail those same tests and then returns what is left. The assignment saver
 * replaces a menu's links with filtered ID lists. When `@ClientTenantId` is NULL, each procedure
 * skips the tenant check and uses the tenant of the outlet it resolved.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to PosDbContext, and the Migration attribute's
    /// id sets its place in the migration order.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
    [Migration("20260702204500_SyncMenuAssignmentsWithOutletCatalog")]
    public class SyncMenuAssignmentsWithOutletCatalog : Migration
    {
        /// <summary>
        /// Each statement is CREATE OR ALTER, so applying the migration replaces any procedure of
        /// the same name and changes no tables.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Lists an outlet's menus with counts, after raising error 51013 if the outlet is
            // missing or belongs to another tenant. Both LEFT JOIN chains fan out per menu, so a
            // menu with 3 category links and 4 product links gives 12 joined rows. COUNT(DISTINCT
            // …) reduces that back to 3 and 4. The CASE counts a link only if its category, or its
            // product plus that product's category, is active and tenant-matched. Menus with no
            // valid links still appear with zero counts.
            migrationBuilder.Sql("""
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenus
                    @OutletId int,
                    @ClientTenantId int = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    IF NOT EXISTS (
                        SELECT 1
                        FROM dbo.Outlets o
                        WHERE o.Id = @OutletId
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    )
                        THROW 51013, 'Outlet was not found for this client.', 1;

                    SELECT m.Id,
                           m.OutletId,
                           o.Name AS OutletName,
                           m.Name,
                           m.ServiceMode,
                           m.ActiveFrom,
                           m.ActiveTo,
                           m.ActiveDaysCsv,
                           m.ActiveStartTime,
                           m.ActiveEndTime,
                           m.Priority,
                           m.IsActive,
                           COUNT(DISTINCT CASE WHEN c.Id IS NOT NULL THEN mc.Id END) AS CategoryCount,
                           COUNT(DISTINCT CASE WHEN p.Id IS NOT NULL AND pc.Id IS NOT NULL THEN mp.Id END) AS ProductCount
                    FROM dbo.Menus m
                    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                    LEFT JOIN dbo.MenuCategories mc ON mc.MenuId = m.Id
                    LEFT JOIN dbo.Categories c ON c.Id = mc.CategoryId
                        AND c.IsActive = 1
                        AND c.ClientTenantId = o.ClientTenantId
                    LEFT JOIN dbo.MenuProducts mp ON mp.MenuId = m.Id
                    LEFT JOIN dbo.Products p ON p.Id = mp.ProductId
                        AND p.IsActive = 1
                        AND p.ClientTenantId = o.ClientTenantId
                    LEFT JOIN dbo.Categories pc ON pc.Id = p.CategoryId
                        AND pc.IsActive = 1
                        AND pc.ClientTenantId = o.ClientTenantId
                    WHERE m.OutletId = @OutletId
                      AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId)
                    GROUP BY m.Id, m.OutletId, o.Name, m.Name, m.ServiceMode, m.ActiveFrom, m.ActiveTo,
                             m.ActiveDaysCsv, m.ActiveStartTime, m.ActiveEndTime, m.Priority, m.IsActive
                    ORDER BY m.Priority, m.Name, m.ServiceMode;
                END
                """);

            // Although it reads, this procedure also writes. Inside one transaction it deletes
            // category links whose category is missing, inactive or in another tenant. It also
            // deletes product links where either the product or its category fails those tests. It
            // then returns two result sets: categories, and products with price and override. If
            // the menu matches no row, the SELECT assigns nothing and @OutletId stays NULL, which
            // raises 51013. XACT_ABORT and the CATCH roll back the pruning on any error before
            // rethrowing.
            migrationBuilder.Sql("""
                CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetMenuAssignments
                    @MenuId int,
                    @ClientTenantId int = NULL
                AS
                BEGIN
                    SET NOCOUNT ON;
                    SET XACT_ABORT ON;
                    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

                    BEGIN TRY
                        BEGIN TRANSACTION;

                        DECLARE @OutletId int;
                        DECLARE @ResolvedClientTenantId int;

                        SELECT @OutletId = m.OutletId,
                               @ResolvedClientTenantId = o.ClientTenantId
                        FROM dbo.Menus m
                        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                        WHERE m.Id = @MenuId
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                        IF @OutletId IS NULL
                            THROW 51013, 'Catalog was not found for this client.', 1;

                        DELETE mc
                        FROM dbo.MenuCategories mc
                        LEFT JOIN dbo.Categories c ON c.Id = mc.CategoryId
                            AND c.IsActive = 1
                            AND c.ClientTenantId = @ResolvedClientTenantId
                        WHERE mc.MenuId = @MenuId
                          AND c.Id IS NULL;

                        DELETE mp
                        FROM dbo.MenuProducts mp
                        LEFT JOIN dbo.Products p ON p.Id = mp.ProductId
                            AND p.IsActive = 1
                            AND p.ClientTenantId = @ResolvedClientTenantId
                        LEFT JOIN dbo.Categories c ON c.Id = p.CategoryId
                            AND c.IsActive = 1
                            AND c.ClientTenantId = @ResolvedClientTenantId
                        WHERE mp.MenuId = @MenuId
                          AND (p.Id IS NULL OR c.Id IS NULL);

                        SELECT mc.Id, mc.CategoryId, c.Name AS CategoryName, mc.DisplayOrder, mc.IsActive
                        FROM dbo.MenuCategories mc
                        INNER JOIN dbo.Categories c ON c.Id = mc.CategoryId
                        WHERE mc.MenuId = @MenuId
                          AND c.IsActive = 1
                          AND c.ClientTenantId = @ResolvedClientTenantId
                        ORDER BY mc.DisplayOrder, c.Name;

                        SELECT mp.Id, mp.ProductId, p.Name AS ProductName, c.Name AS CategoryName, p.SellingPrice, mp.PriceOverride, mp.DisplayOrder, mp.IsAvailable
                        FROM dbo.MenuProducts mp
                        INNER JOIN dbo.Products p ON p.Id = mp.ProductId
                        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
                        WHERE mp.MenuId = @MenuId
                          AND p.IsActive = 1
                          AND c.IsActive = 1
                          AND p.ClientTenantId = @ResolvedClientTenantId
                          AND c.ClientTenantId = @ResolvedClientTenantId
                        ORDER BY mp.DisplayOrder, p.Name;

                        COMMIT TRANSACTION;
                    END TRY
                    BEGIN CATCH
                        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
                        THROW;
                    END CATCH
                END
                """);

            // Replaces all links for a menu from comma-separated ID lists. TRY_CONVERT turns
            // tokens such as 'x' or an empty token into NULL, and these join nothing. ISNULL makes
            // a NULL list an empty string, which likewise yields no IDs. DISTINCT and the primary
            // keys drop repeats, so '3,3,x,7' keeps 3 and 7 if both pass the active and tenant
            // filters. Each kept product's category is then added when it is not already listed.
            // Every existing link is deleted and the lists are reinserted with DisplayOrder
            // numbered by ascending ID, so {7,3} gives 3→1 and 7→2. Earlier orderings and price
            // overrides are lost, because PriceOverride is written as NULL and IsAvailable as 1.
            migrationBuilder.Sql("""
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

                        DECLARE @OutletId int;
                        DECLARE @ResolvedClientTenantId int;

                        SELECT @OutletId = m.OutletId,
                               @ResolvedClientTenantId = o.ClientTenantId
                        FROM dbo.Menus m
                        INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
                        WHERE m.Id = @MenuId
                          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

                        IF @OutletId IS NULL
                            THROW 51013, 'Catalog was not found for this client.', 1;

                        DECLARE @Categories TABLE (CategoryId int NOT NULL PRIMARY KEY);
                        DECLARE @Products TABLE (ProductId int NOT NULL PRIMARY KEY);

                        INSERT INTO @Categories (CategoryId)
                        SELECT DISTINCT c.Id
                        FROM STRING_SPLIT(ISNULL(@CategoryIds, ''), ',') AS split
                        INNER JOIN dbo.Categories c ON c.Id = TRY_CONVERT(int, split.value)
                        WHERE c.IsActive = 1
                          AND c.ClientTenantId = @ResolvedClientTenantId;

                        INSERT INTO @Products (ProductId)
                        SELECT DISTINCT p.Id
                        FROM STRING_SPLIT(ISNULL(@ProductIds, ''), ',') AS split
                        INNER JOIN dbo.Products p ON p.Id = TRY_CONVERT(int, split.value)
                        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
                        WHERE p.IsActive = 1
                          AND c.IsActive = 1
                          AND p.ClientTenantId = @ResolvedClientTenantId
                          AND c.ClientTenantId = @ResolvedClientTenantId;

                        INSERT INTO @Categories (CategoryId)
                        SELECT DISTINCT c.Id
                        FROM @Products selectedProduct
                        INNER JOIN dbo.Products p ON p.Id = selectedProduct.ProductId
                        INNER JOIN dbo.Categories c ON c.Id = p.CategoryId
                        WHERE NOT EXISTS (SELECT 1 FROM @Categories existing WHERE existing.CategoryId = c.Id);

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
                END
                """);
        }

        /// <summary>
        /// Down runs no statements, so reverting this migration leaves the procedures as Up defined
        /// them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
