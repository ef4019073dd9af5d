/*
 * Moves the three shift permissions, matched by code, from the Finance group into a Shifts group;
 * Down puts them back under Finance.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260523123000_MoveShiftPermissionsToShiftGroup")]
    public class MoveShiftPermissionsToShiftGroup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
UPDATE dbo.Permissions
SET GroupName = 'Shifts'
WHERE Code IN ('finance.shift.manage', 'finance.shift.history.view', 'finance.shift.policy.manage');");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Sets Finance on all three codes, including finance.shift.manage, whatever group each
            // code had before Up ran.
            migrationBuilder.Sql(@"
UPDATE dbo.Permissions
SET GroupName = 'Finance'
WHERE Code IN ('finance.shift.manage', 'finance.shift.history.view', 'finance.shift.policy.manage');");
        }
    }
}
