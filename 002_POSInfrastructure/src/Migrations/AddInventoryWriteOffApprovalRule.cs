/*
 * Adds or refreshes one approval rule row for stock write-offs: Up upserts it with a SQL MERGE
 * keyed on its action code, and Down deletes that row.
 */
#pragma warning disable CA1814

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// EF Core orders migrations by this ID and records it in its history table once applied.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260502133000_AddInventoryWriteOffApprovalRule")]
public class AddInventoryWriteOffApprovalRule : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rerunning is harmless: a new row starts with approval off, no approver role and active,
        // while an existing row only gets its text, permission, order and timestamp refreshed, so
        // admin-set approval settings survive.
        migrationBuilder.Sql(@"MERGE dbo.ApprovalRules AS target
USING (VALUES
    ('inventory.write_off', 'Stock Write-Off', 'Inventory', 'Require approval before reducing stock through Stock Out or lower Set Count adjustments.', 'inventory.adjust', 85)
) AS source (ActionCode, ActionName, GroupName, Description, MinimumPermissionCode, DisplayOrder)
ON target.ActionCode = source.ActionCode
WHEN NOT MATCHED THEN
    INSERT (ActionCode, ActionName, GroupName, Description, RequiresApproval, ApproverRoleId, MinimumPermissionCode, IsActive, DisplayOrder, UpdatedAt)
    VALUES (source.ActionCode, source.ActionName, source.GroupName, source.Description, 0, NULL, source.MinimumPermissionCode, 1, source.DisplayOrder, SYSUTCDATETIME())
WHEN MATCHED THEN
    UPDATE SET
        ActionName = source.ActionName,
        GroupName = source.GroupName,
        Description = source.Description,
        MinimumPermissionCode = source.MinimumPermissionCode,
        DisplayOrder = source.DisplayOrder,
        UpdatedAt = SYSUTCDATETIME();");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This deletes the row even if it existed before Up ran.
        migrationBuilder.Sql("DELETE FROM dbo.ApprovalRules WHERE ActionCode = 'inventory.write_off';");
    }
}
