/*
 * Registers a permission for closing another employee's shift and grants it to the OWNER and
 * MANAGER roles. Up upserts the permission row and then makes sure both roles hold an allowed
 * grant, and Down removes the grants and then the permission. Every step matches on the permission
 * code, so Up also works on data where the row or some grants already exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260721103000_AddCloseOtherEmployeeShiftPermission")]
public class AddCloseOtherEmployeeShiftPermission : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The MERGE inserts the permission, or refreshes an existing row and sets IsActive back to
        // 1. The INSERT adds grants only for roles that have none. The UPDATE then switches any
        // existing denied grant for these two roles to allowed.
        migrationBuilder.Sql(@"MERGE dbo.Permissions AS target
USING (SELECT
    N'finance.shift.close_other' AS Code,
    N'Close another employee''s shift' AS Name,
    N'Shift' AS GroupName,
    N'Reconcile and close a subordinate employee shift for an assigned outlet when manager recovery is enabled.' AS Description,
    184 AS DisplayOrder) AS source
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET
    Name = source.Name,
    GroupName = source.GroupName,
    Description = source.Description,
    DisplayOrder = source.DisplayOrder,
    IsActive = 1
WHEN NOT MATCHED THEN
    INSERT (Code, Name, GroupName, Description, DisplayOrder, IsActive)
    VALUES (source.Code, source.Name, source.GroupName, source.Description, source.DisplayOrder, 1);

INSERT INTO dbo.RolePermissions (RoleId, PermissionId, IsAllowed)
SELECT role.Id, permission.Id, 1
FROM dbo.Roles role
CROSS JOIN dbo.Permissions permission
WHERE role.Code IN (N'OWNER', N'MANAGER')
  AND permission.Code = N'finance.shift.close_other'
  AND NOT EXISTS
  (
      SELECT 1
      FROM dbo.RolePermissions existing
      WHERE existing.RoleId = role.Id
        AND existing.PermissionId = permission.Id
  );

UPDATE rolePermission
SET IsAllowed = 1
FROM dbo.RolePermissions rolePermission
INNER JOIN dbo.Roles role ON role.Id = rolePermission.RoleId
INNER JOIN dbo.Permissions permission ON permission.Id = rolePermission.PermissionId
WHERE role.Code IN (N'OWNER', N'MANAGER')
  AND permission.Code = N'finance.shift.close_other';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Grant rows are deleted first, so none is left pointing at the permission removed next.
        migrationBuilder.Sql(@"DELETE rolePermission
FROM dbo.RolePermissions rolePermission
INNER JOIN dbo.Permissions permission ON permission.Id = rolePermission.PermissionId
WHERE permission.Code = N'finance.shift.close_other';

DELETE FROM dbo.Permissions WHERE Code = N'finance.shift.close_other';");
    }
}
