/*
 * Creates or refreshes the approval rule for credit payments in dbo.ApprovalRules and points it at
 * a manager or owner role. Down deletes that rule again. The SQL first finds the approver role id,
 * then upserts the rule row keyed by its action code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260616110000_AddCreditPaymentApprovalRule")]
public class AddCreditPaymentApprovalRule : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The lookup takes the first active role coded MANAGER or OWNER, preferring MANAGER and
        // then the lowest Id. If neither exists, the variable stays NULL and that NULL is written
        // as the approver. MERGE on ActionCode means a rerun updates the one row instead of adding
        // a second.
        migrationBuilder.Sql("""
DECLARE @ApproverRoleId int =
(
    SELECT TOP (1) Id
    FROM dbo.Roles
    WHERE Code IN (N'MANAGER', N'OWNER')
      AND IsActive = 1
    ORDER BY CASE Code WHEN N'MANAGER' THEN 0 WHEN N'OWNER' THEN 1 ELSE 2 END, Id
);

MERGE dbo.ApprovalRules AS target
USING
(
    SELECT
        N'payment.credit' AS ActionCode,
        N'Approve credit sale' AS ActionName,
        N'Billing' AS GroupName,
        N'Require manager or owner approval before charging a bill fully or partially on credit.' AS Description,
        CAST(1 AS bit) AS RequiresApproval,
        @ApproverRoleId AS ApproverRoleId,
        N'finance.shift.manage' AS MinimumPermissionCode,
        CAST(1 AS bit) AS IsActive,
        55 AS DisplayOrder
) AS source
ON target.ActionCode = source.ActionCode
WHEN MATCHED THEN UPDATE SET
    ActionName = source.ActionName,
    GroupName = source.GroupName,
    Description = source.Description,
    RequiresApproval = source.RequiresApproval,
    ApproverRoleId = source.ApproverRoleId,
    MinimumPermissionCode = source.MinimumPermissionCode,
    IsActive = source.IsActive,
    DisplayOrder = source.DisplayOrder,
    UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT (ActionCode, ActionName, GroupName, Description, RequiresApproval, ApproverRoleId, MinimumPermissionCode, IsActive, DisplayOrder, UpdatedAt)
    VALUES (source.ActionCode, source.ActionName, source.GroupName, source.Description, source.RequiresApproval, source.ApproverRoleId, source.MinimumPermissionCode, source.IsActive, source.DisplayOrder, SYSUTCDATETIME());
""");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The row is deleted whether Up inserted it or updated a row that already existed.
        migrationBuilder.Sql("DELETE FROM dbo.ApprovalRules WHERE ActionCode = N'payment.credit';");
    }
}
