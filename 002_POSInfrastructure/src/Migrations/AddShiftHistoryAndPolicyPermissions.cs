/*
 * Adds two shift permissions to the permission catalogue and rebuilds the grants of three seeded
 * roles so they include those permissions. The first statement upserts the permission rows by
 * code. The second must run after it, because grants are resolved by joining each role's
 * permission codes to Permissions, and a code with no row yet would be skipped without an error.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Registered against PosDbContext; its id sorts before the MoveShiftPermissionsToShiftGroup
    /// migration, which regroups the permissions created here.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260523120000_AddShiftHistoryAndPolicyPermissions")]
    public class AddShiftHistoryAndPolicyPermissions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The MERGE is keyed on Code, so rerunning it is harmless: an existing row is updated
            // and marked active, and a missing one is inserted active.
            migrationBuilder.Sql(@"
DECLARE @ShiftPermissions TABLE
(
    Code nvarchar(80),
    Name nvarchar(100),
    GroupName nvarchar(60),
    Description nvarchar(250),
    DisplayOrder int
);

INSERT INTO @ShiftPermissions VALUES
('finance.shift.history.view', 'View shift history', 'Finance', 'View shift history, prior settlements, and shift reports.', 185),
('finance.shift.policy.manage', 'Manage shift policy', 'Finance', 'Configure shift timings, grace, overnight, and manager recovery controls.', 186);

MERGE dbo.Permissions AS target
USING @ShiftPermissions AS source ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    GroupName = source.GroupName,
    Description = source.Description,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
    VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);");

            // Each seed role carries its complete permission list as one comma-separated string.
            // The matching system roles lose every current grant, including any added by other
            // means, and are then rebuilt from these lists. STRING_SPLIT yields one row per code,
            // and each code is trimmed before the join. Codes without a Permissions row, and role
            // codes without a Roles row, produce no grant rather than an error. Only OWNER
            // receives finance.shift.policy.manage, while all three roles get
            // finance.shift.history.view.
            migrationBuilder.Sql(@"
DECLARE @SeedRoles TABLE
(
    Code nvarchar(40),
    Name nvarchar(80),
    Description nvarchar(250),
    PermissionCodes nvarchar(max)
);

INSERT INTO @SeedRoles VALUES
('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,grn.receive,grn.return,inventory.write_off,reports.sales.view,reports.inventory.view,reports.tax.view,reports.view,finance.shift.manage,finance.shift.history.view,finance.shift.policy.manage,finance.series.manage,finance.tax_rules.manage,configuration.manage,printing.manage,masters.outlets.manage,masters.tables.manage,masters.categories.manage,masters.products.manage,masters.menus.manage,masters.suppliers.manage,masters.uom.manage,masters.manage,users.staff.manage,users.roles.manage,users.approvals.manage,users.manage'),
('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, approvals, and shift control.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,reports.sales.view,reports.tax.view,reports.view,finance.shift.manage,finance.shift.history.view'),
('CASHIER', 'Cashier', 'Counter billing, shift opening, payment collection, and own shift history.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open,finance.shift.manage,finance.shift.history.view');

DELETE rp
FROM dbo.RolePermissions rp
INNER JOIN dbo.Roles r ON r.Id = rp.RoleId
WHERE r.IsSystem = 1
  AND r.Code IN (SELECT Code FROM @SeedRoles);

INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
SELECT r.Id, p.Id, 1
FROM @SeedRoles sr
INNER JOIN dbo.Roles r ON r.Code = sr.Code
CROSS APPLY STRING_SPLIT(sr.PermissionCodes, ',') split
INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value));");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
