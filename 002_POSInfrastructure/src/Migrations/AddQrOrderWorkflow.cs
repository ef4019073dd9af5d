/*
 * Adds four columns to the TableOrders table and a composite index over two of them, and removes
 * them again on rollback. Up creates the columns before the index that refers to them, and Down
 * undoes this in reverse order, dropping the index before the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Additive columns to <c>TableOrder</c> that hold the
    /// QR-order pipeline state and the source channel:
    /// <list type="bullet">
    ///   <item>OrderSource         — source channel, defaults to 'POS'</item>
    ///   <item>ExternalOrderStatus — QR-side status, defaults to empty</item>
    ///   <item>AcceptedAt/RejectedAt — nullable timestamps</item>
    /// </list>
    /// All additions are nullable or carry a default so no row-level rewrite
    /// is required.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(POS.Infrastructure.Data.PosDbContext))]
    [Migration("20260617033000_AddQrOrderWorkflow")]
    public class AddQrOrderWorkflow : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "AcceptedAt",
                table: "TableOrders",
                type: "datetime2",
                nullable: true);

            // A non-nullable column added to a table that already has rows needs a default, so
            // every existing order receives an empty status here rather than the add failing.
            migrationBuilder.AddColumn<string>(
                name: "ExternalOrderStatus",
                table: "TableOrders",
                type: "nvarchar(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "OrderSource",
                table: "TableOrders",
                type: "nvarchar(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "POS");

            migrationBuilder.AddColumn<DateTime>(
                name: "RejectedAt",
                table: "TableOrders",
                type: "datetime2",
                nullable: true);

            // OrderSource is the leading key, so lookups by source alone, or by source plus
            // status, can seek on this index, while lookups by status alone cannot.
            migrationBuilder.CreateIndex(
                name: "IX_TableOrders_OrderSource_ExternalOrderStatus",
                table: "TableOrders",
                columns: new[] { "OrderSource", "ExternalOrderStatus" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must go first because SQL Server will not drop a column that an index
            // still references.
            migrationBuilder.DropIndex(
                name: "IX_TableOrders_OrderSource_ExternalOrderStatus",
                table: "TableOrders");

            // Dropping these columns discards any accept or reject times and status values stored
            // since Up ran.
            migrationBuilder.DropColumn(name: "AcceptedAt", table: "TableOrders");
            migrationBuilder.DropColumn(name: "ExternalOrderStatus", table: "TableOrders");
            migrationBuilder.DropColumn(name: "OrderSource", table: "TableOrders");
            migrationBuilder.DropColumn(name: "RejectedAt", table: "TableOrders");
        }
    }
}
