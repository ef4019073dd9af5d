/*
 * Adds a nullable shift link to invoices and a per-line cost snapshot to invoice items, then
 * backfills both from existing data. It also upserts a coupon-redeem permission and grants it to
 * four roles. Up runs the permission block, the two new columns, both backfills, and then the
 * index and foreign key, so the key is created only once invoices hold matching shift ids or NULL.
 * Down drops the key before the index and column that it depends on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260720220000_AddInvoiceShiftAndCostSnapshots")]
public class AddInvoiceShiftAndCostSnapshots : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The whole block is skipped when dbo.Permissions is absent. Because of the MERGE, a rerun
        // updates the existing row instead of duplicating it, and NOT EXISTS stops grants from
        // repeating for roles that already hold the permission.
        migrationBuilder.Sql(@"IF OBJECT_ID('dbo.Permissions', 'U') IS NOT NULL
BEGIN
    MERGE dbo.Permissions AS target
    USING (SELECT
        N'pos.coupon.redeem' AS Code,
        N'Redeem customer coupon' AS Name,
        N'Billing' AS GroupName,
        N'Apply a configured customer coupon during billing.' AS Description,
        45 AS DisplayOrder) AS source
    ON target.Code = source.Code
    WHEN MATCHED THEN UPDATE SET Name=source.Name, GroupName=source.GroupName, Description=source.Description, DisplayOrder=source.DisplayOrder, IsActive=1
    WHEN NOT MATCHED THEN INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
        VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

    INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
    SELECT r.Id, p.Id, 1
    FROM dbo.Roles r
    CROSS JOIN dbo.Permissions p
    WHERE r.Code IN (N'OWNER', N'MANAGER', N'CASHIER', N'DELIVERY')
      AND p.Code = N'pos.coupon.redeem'
      AND NOT EXISTS (SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);
END");

        migrationBuilder.AddColumn<int>(
            name: "ShiftSessionId",
            table: "Invoices",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "UnitCost",
            table: "InvoiceItems",
            type: "decimal(18,2)",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        // Every pre-existing line gets 0 from the column default, so all of them pass the filter.
        // A positive variant cost wins, then the product cost, then 0. For example, a variant cost
        // of 0 with a product cost of 12.50 gives 12.50. A line with no matching variant also
        // falls to the product price, because a comparison against NULL is not true.
        migrationBuilder.Sql(@"UPDATE ii
SET ii.UnitCost = CASE
    WHEN pv.PurchasePrice > 0 THEN pv.PurchasePrice
    ELSE ISNULL(p.PurchasePrice, 0)
END
FROM dbo.InvoiceItems ii
LEFT JOIN dbo.ProductVariants pv ON pv.Id = ii.ProductVariantId
LEFT JOIN dbo.Products p ON p.Id = ii.ProductId
WHERE ii.UnitCost = 0;");

        // Picks a shift at the same outlet and tenant whose window contains the invoice date; two
        // NULL tenants count as equal, and an open shift runs up to now. When shifts overlap, the
        // latest opened one wins, and invoices with no match keep NULL.
        migrationBuilder.Sql(@"UPDATE i
SET i.ShiftSessionId = matched.Id
FROM dbo.Invoices i
OUTER APPLY (
    SELECT TOP (1) s.Id
    FROM dbo.ShiftSessions s
    WHERE s.OutletId = i.OutletId
      AND (s.ClientTenantId = i.ClientTenantId OR (s.ClientTenantId IS NULL AND i.ClientTenantId IS NULL))
      AND i.InvoiceDate >= s.OpenedAt
      AND i.InvoiceDate <= ISNULL(s.ClosedAt, SYSUTCDATETIME())
    ORDER BY s.OpenedAt DESC
) matched
WHERE i.ShiftSessionId IS NULL
  AND matched.Id IS NOT NULL;");

        migrationBuilder.CreateIndex(
            name: "IX_Invoices_ShiftSessionId_InvoiceDate",
            table: "Invoices",
            columns: new[] { "ShiftSessionId", "InvoiceDate" });

        migrationBuilder.AddForeignKey(
            name: "FK_Invoices_ShiftSessions_ShiftSessionId",
            table: "Invoices",
            column: "ShiftSessionId",
            principalTable: "ShiftSessions",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropForeignKey(
            name: "FK_Invoices_ShiftSessions_ShiftSessionId",
            table: "Invoices");

        migrationBuilder.DropIndex(
            name: "IX_Invoices_ShiftSessionId_InvoiceDate",
            table: "Invoices");

        migrationBuilder.DropColumn(
            name: "ShiftSessionId",
            table: "Invoices");

        migrationBuilder.DropColumn(
            name: "UnitCost",
            table: "InvoiceItems");
    }
}
