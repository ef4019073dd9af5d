/*
 * Adds opener identity columns to shift sessions: a required name, which is an empty string for
 * existing rows, and two nullable user ids. It also adds a composite index on outlet, opener staff
 * user and ClosedAt. Down drops the index before the columns because SQL Server will not drop a
 * column that an index still uses.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260522103000_AddShiftOwnershipFields")]
    public class AddShiftOwnershipFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "OpenedByName",
                table: "ShiftSessions",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "OpenedByStaffUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OpenedByUserId",
                table: "ShiftSessions",
                type: "int",
                nullable: true);

            // Column order matters here: seeks need OutletId in the filter. Queries filtering on
            // outlet and opener staff user can then also narrow or order by ClosedAt inside the
            // same index.
            migrationBuilder.CreateIndex(
                name: "IX_ShiftSessions_OutletId_OpenedByStaffUserId_ClosedAt",
                table: "ShiftSessions",
                columns: new[] { "OutletId", "OpenedByStaffUserId", "ClosedAt" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ShiftSessions_OutletId_OpenedByStaffUserId_ClosedAt",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByName",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByStaffUserId",
                table: "ShiftSessions");

            migrationBuilder.DropColumn(
                name: "OpenedByUserId",
                table: "ShiftSessions");
        }
    }
}
