/*
 * Adds a nullable OutletId to Categories and assigns one outlet to each category that has none. It
 * then indexes the column and links it to Outlets with a foreign key. The backfill runs before the
 * constraint is created. Down drops the foreign key, then the index, then the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20260702203000_ScopeCategoriesByOutlet")]
    public class ScopeCategoriesByOutlet : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                """
                IF COL_LENGTH('dbo.Categories', 'OutletId') IS NULL
                    ALTER TABLE dbo.Categories ADD OutletId INT NULL;
                """);

            // A category with a tenant can only get one of that tenant's outlets, while a category
            // without a tenant may get any outlet. Active outlets are ranked first, then by Name,
            // then by Id, so the choice is repeatable. For example, given (Id 3, "B", active) and
            // (Id 1, "A", inactive), Id 3 wins. When CROSS APPLY finds no outlet, the category is
            // left out of the update and stays NULL. Rows that already have an OutletId are
            // skipped.
            migrationBuilder.Sql(
                """
                UPDATE c
                SET OutletId = chosen.Id
                FROM dbo.Categories c
                CROSS APPLY (
                    SELECT TOP 1 o.Id
                    FROM dbo.Outlets o
                    WHERE (c.ClientTenantId IS NOT NULL AND o.ClientTenantId = c.ClientTenantId)
                       OR (c.ClientTenantId IS NULL)
                    ORDER BY CASE WHEN o.IsActive = 1 THEN 0 ELSE 1 END, o.Name, o.Id
                ) chosen
                WHERE c.OutletId IS NULL;
                """);

            // Every backfilled value was read from Outlets.Id, so adding the foreign key after the
            // update passes its check of existing rows.
            migrationBuilder.Sql(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Categories_OutletId' AND object_id = OBJECT_ID(N'dbo.Categories'))
                    CREATE INDEX IX_Categories_OutletId ON dbo.Categories(OutletId);

                IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Categories_Outlets_OutletId')
                    ALTER TABLE dbo.Categories ADD CONSTRAINT FK_Categories_Outlets_OutletId
                    FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id);
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                """
                IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Categories_Outlets_OutletId')
                    ALTER TABLE dbo.Categories DROP CONSTRAINT FK_Categories_Outlets_OutletId;

                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Categories_OutletId' AND object_id = OBJECT_ID(N'dbo.Categories'))
                    DROP INDEX IX_Categories_OutletId ON dbo.Categories;

                IF COL_LENGTH('dbo.Categories', 'OutletId') IS NOT NULL
                    ALTER TABLE dbo.Categories DROP COLUMN OutletId;
                """);
        }
    }
}
