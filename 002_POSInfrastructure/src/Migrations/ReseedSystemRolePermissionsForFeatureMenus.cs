/*
 * Replaces the permission sets of six system roles, OWNER, MANAGER, CASHIER, KITCHEN, DELIVERY and
 * INVENTORY, with fixed comma-separated lists held in a table variable. It deletes the current
 * RolePermissions rows for those roles and then inserts one allowed row per listed code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260507190000_ReseedSystemRolePermissionsForFeatureMenus")]
    public class ReseedSystemRolePermissionsForFeatureMenus : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The delete touches only roles flagged IsSystem = 1 whose Code appears in the seed.
            // STRING_SPLIT breaks each list on commas, and each piece is trimmed before it is
            // matched to Permissions.Code. A code with no Permissions row, or a seed role with no
            // Roles row, drops out of the inner joins without any error. For example, CASHIER's
            // six codes yield at most six rows, all with IsAllowed = 1.
            migrationBuilder.Sql(@"DECLARE @SeedRoles TABLE
(
    Code nvarchar(40),
    Name nvarchar(80),
    Description nvarchar(250),
    PermissionCodes nvarchar(max)
);

INSERT INTO @SeedRoles VALUES
('OWNER', 'Owner Admin', 'Full client owner access for all outlet operations.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,grn.receive,grn.return,inventory.write_off,reports.sales.view,reports.inventory.view,reports.tax.view,reports.view,finance.shift.manage,finance.series.manage,finance.tax_rules.manage,configuration.manage,printing.manage,masters.outlets.manage,masters.tables.manage,masters.categories.manage,masters.products.manage,masters.menus.manage,masters.suppliers.manage,masters.uom.manage,masters.manage,users.staff.manage,users.roles.manage,users.approvals.manage,users.manage'),
('MANAGER', 'Manager', 'Outlet manager with billing, tables, reports, approvals, and shift control.', 'pos.open,pos.bill.create,pos.bill.hold,pos.bill.discount,pos.bill.void,pos.sales_return,pos.payment.collect,pos.payment.refund,tables.open,tables.move,kot.manage,reports.sales.view,reports.tax.view,reports.view,finance.shift.manage'),
('CASHIER', 'Cashier', 'Counter billing, shift opening, and payment collection.', 'pos.open,pos.bill.create,pos.bill.hold,pos.payment.collect,tables.open,finance.shift.manage'),
('KITCHEN', 'Kitchen', 'Kitchen display and KOT handling.', 'kot.manage'),
('DELIVERY', 'Delivery Staff', 'Delivery order handling and payment collection.', 'pos.open,pos.bill.create,pos.payment.collect,reports.sales.view'),
('INVENTORY', 'Inventory Staff', 'GRN, supplier, stock adjustment, and inventory reporting.', 'grn.receive,grn.return,inventory.write_off,reports.inventory.view,reports.view,masters.products.manage,masters.categories.manage,masters.suppliers.manage,masters.uom.manage');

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

        /// <summary>
        /// Down is empty, so rolling back leaves the reseeded permissions in place and does not
        /// restore the earlier rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
