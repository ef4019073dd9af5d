/*
 * Two filtered unique indexes on ShiftSessions let several people hold open shifts at one outlet
 * at the same time, while each person can hold only one open shift there.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260721143000_EnableConcurrentEmployeeShifts")]
public class EnableConcurrentEmployeeShifts : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // For example, staff 7 and staff 8 can both be open at outlet 3, but a second open row for
        // staff 7 fails until the first gets a ClosedAt.
        migrationBuilder.CreateIndex(
            name: "UX_ShiftSessions_OpenStaffOutlet",
            table: "ShiftSessions",
            columns: new[] { "OutletId", "OpenedByStaffUserId" },
            unique: true,
            filter: "[ClosedAt] IS NULL AND [OpenedByStaffUserId] IS NOT NULL");

        // This index covers only open rows with no staff user, and checks them by OpenedByUserId.
        migrationBuilder.CreateIndex(
            name: "UX_ShiftSessions_OpenOwnerOutlet",
            table: "ShiftSessions",
            columns: new[] { "OutletId", "OpenedByUserId" },
            unique: true,
            filter: "[ClosedAt] IS NULL AND [OpenedByStaffUserId] IS NULL AND [OpenedByUserId] IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex("UX_ShiftSessions_OpenStaffOutlet", "ShiftSessions");
        migrationBuilder.DropIndex("UX_ShiftSessions_OpenOwnerOutlet", "ShiftSessions");
    }
}
