/*
 * Reverts a schema change by dropping the goods receipt note tables and the suppliers table, then
 * removing the product variant link from stock movements. The link's foreign key and index are
 * released before its column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddGoodsReceiptNotes : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must be removed before the column it constrains can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_StockMovements_ProductVariants_ProductVariantId",
                table: "StockMovements");

            migrationBuilder.DropTable(
                name: "GoodsReceiptNoteLines");

            migrationBuilder.DropTable(
                name: "GoodsReceiptNotes");

            migrationBuilder.DropTable(
                name: "Suppliers");

            // The index is dropped ahead of the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_StockMovements_ProductVariantId",
                table: "StockMovements");

            migrationBuilder.DropColumn(
                name: "ProductVariantId",
                table: "StockMovements");
        }
    }
}
