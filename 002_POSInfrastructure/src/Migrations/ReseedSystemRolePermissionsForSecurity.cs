/*
 * Upserts the six system roles by code and then rebuilds their role-permission links from the
 * comma-separated lists. The lists match those of BackfillStaffTenantAndExpandPermissions, and
 * only the MANAGER description text differs. Because this id sorts after that migration, it resets
 * those roles' permissions once more, discarding any link edits made to them since then.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Bound to PosDbContext; ordering follows the id string.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260507170000_ReseedSystemRolePermissionsForSecurity")]
public class ReseedSystemRolePermissionsForSecurity : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Depends on dbo.Permissions already holding the codes. Any code that is missing is
        // skipped by the inner join, so the role ends up with fewer links and no error is raised.
        // The DELETE runs after the MERGE so that newly inserted roles are already marked
        // IsSystem. For example, CASHIER's six codes produce six RolePermissions rows.
        migrationBuilder.Sql("""
            DECLARE @SeedRoles TABLE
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

            MERGE dbo.Roles AS target
            USING @SeedRoles AS source ON target.Code = source.Code
            WHEN MATCHED THEN UPDATE SET
                Name = source.Name,
                Description = source.Description,
                IsSystem = 1,
                IsActive = 1
            WHEN NOT MATCHED THEN
                INSERT (Code, Name, Description, IsSystem, IsActive)
                VALUES (source.Code, source.Name, source.Description, 1, 1);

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
            INNER JOIN dbo.Permissions p ON p.Code = LTRIM(RTRIM(split.value));
            """);
    }

    /// <summary>
    /// Empty, so reverting keeps the reseeded roles and links.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
