/*
 * Replaces the unique index on Menus over (OutletId, Name) with one over (OutletId, Name,
 * ServiceMode), so one outlet may reuse a menu name across service modes. Down puts the two-column
 * index back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260630103000_AllowMenuNamePerServiceMode")]
    public class AllowMenuNamePerServiceMode : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // While this index exists, a second menu with the same outlet and name is rejected
            // whatever its ServiceMode.
            migrationBuilder.DropIndex(
                name: "IX_Menus_OutletId_Name",
                table: "Menus");

            migrationBuilder.CreateIndex(
                name: "IX_Menus_OutletId_Name_ServiceMode",
                table: "Menus",
                columns: new[] { "OutletId", "Name", "ServiceMode" },
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Menus_OutletId_Name_ServiceMode",
                table: "Menus");

            // This fails if rows already share OutletId and Name but differ in ServiceMode, so
            // such duplicates must be removed before rolling back.
            migrationBuilder.CreateIndex(
                name: "IX_Menus_OutletId_Name",
                table: "Menus",
                columns: new[] { "OutletId", "Name" },
                unique: true);
        }
    }
}
