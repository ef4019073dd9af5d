/*
 * Creates the ApprovalRules table and its indexes, seeds nine approval actions, and installs
 * procedures to list rules and save one rule's settings. Each step is guarded with OBJECT_ID,
 * sys.indexes checks, MERGE or CREATE OR ALTER, so running it against a database that already has
 * these objects does not fail. Seeded rules start with RequiresApproval 0 and no approver role.
 * Until a rule is saved with approval turned on, the PIN validation procedure reports approval as
 * not required for that action. Down drops both procedures and then the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260430100000_AddOwnerAdminApprovalRules")]
    public class AddOwnerAdminApprovalRules : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NULL ApproverRoleId means no approver is configured, and the foreign key requires
            // dbo.Roles to exist before this statement runs.
            migrationBuilder.Sql(@"IF OBJECT_ID('dbo.ApprovalRules', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalRules
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ApprovalRules PRIMARY KEY,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        GroupName nvarchar(60) NOT NULL,
        Description nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalRules_Description DEFAULT '',
        RequiresApproval bit NOT NULL CONSTRAINT DF_ApprovalRules_RequiresApproval DEFAULT 0,
        ApproverRoleId int NULL,
        MinimumPermissionCode nvarchar(80) NULL,
        IsActive bit NOT NULL CONSTRAINT DF_ApprovalRules_IsActive DEFAULT 1,
        DisplayOrder int NOT NULL CONSTRAINT DF_ApprovalRules_DisplayOrder DEFAULT 0,
        UpdatedAt datetime2 NULL,
        CONSTRAINT FK_ApprovalRules_Roles_ApproverRoleId FOREIGN KEY (ApproverRoleId) REFERENCES dbo.Roles(Id)
    );
END");

            // The unique ActionCode index lets the MERGE below and the lookups by ActionCode match
            // at most one row. The GroupName/DisplayOrder index matches the ordering used by the
            // list procedure.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ApprovalRules_ActionCode' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE UNIQUE INDEX UX_ApprovalRules_ActionCode ON dbo.ApprovalRules(ActionCode);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalRules_GroupName_DisplayOrder' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE INDEX IX_ApprovalRules_GroupName_DisplayOrder ON dbo.ApprovalRules(GroupName, DisplayOrder);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalRules_ApproverRoleId' AND object_id = OBJECT_ID('dbo.ApprovalRules'))
    CREATE INDEX IX_ApprovalRules_ApproverRoleId ON dbo.ApprovalRules(ApproverRoleId);");

            // New codes are inserted inactive for approval: RequiresApproval is 0, there is no
            // approver role, and IsActive is 1. Matched rows only get their descriptive columns,
            // MinimumPermissionCode and DisplayOrder refreshed, so RequiresApproval,
            // ApproverRoleId, IsActive and UpdatedAt that were saved earlier survive a rerun. Rows
            // whose codes are absent from this list are left in place. Several actions share or
            // remap permission codes, for example billing.clear uses billing.void and
            // payment.refund uses billing.refund.
            migrationBuilder.Sql(@"MERGE dbo.ApprovalRules AS target
USING (VALUES
    ('billing.discount', 'Apply Discount', 'Billing', 'Require approval before a bill or item discount is applied.', 'billing.discount', 10),
    ('billing.void', 'Void Bill', 'Billing', 'Require approval before voiding an active bill.', 'billing.void', 20),
    ('billing.clear', 'Clear Active Bill', 'Billing', 'Require approval before clearing the current bill.', 'billing.void', 30),
    ('billing.sales_return', 'Sales Return', 'Billing', 'Require approval before marking a bill as sales return.', 'billing.sales_return', 40),
    ('payment.refund', 'Refund Payment', 'Payment', 'Require approval before refunding a paid amount.', 'billing.refund', 50),
    ('kot.cancel', 'Cancel KOT Item', 'Kitchen', 'Require approval before cancelling kitchen items after KOT.', 'kot.cancel', 60),
    ('table.move_merge', 'Move or Merge Table', 'Dining', 'Require approval before moving or merging table orders.', 'table.move_merge', 70),
    ('cash.drawer_open', 'Open Cash Drawer', 'Cash', 'Require approval before opening the cash drawer without a sale.', 'cash.drawer', 80),
    ('masters.delete', 'Delete Master Data', 'Admin', 'Require approval before deleting setup records from master screens.', 'admin.masters', 90)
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
        DisplayOrder = source.DisplayOrder;");

            // Returns every rule, including inactive ones. The LEFT JOIN keeps rules with no role
            // and reports an empty ApproverRoleName. Sorting is by group name first, so with the
            // seeded data Admin rows come before Billing, then Cash, Dining, Kitchen and Payment,
            // and within Billing the order is discount (10), void (20), clear (30), sales return
            // (40).
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetApprovalRules
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        SELECT ar.Id,
               ar.ActionCode,
               ar.ActionName,
               ar.GroupName,
               ar.Description,
               ar.RequiresApproval,
               ar.ApproverRoleId,
               COALESCE(r.Name, '') AS ApproverRoleName,
               COALESCE(ar.MinimumPermissionCode, '') AS MinimumPermissionCode,
               ar.IsActive,
               ar.DisplayOrder
        FROM dbo.ApprovalRules ar
        LEFT JOIN dbo.Roles r ON r.Id = ar.ApproverRoleId
        ORDER BY ar.GroupName, ar.DisplayOrder, ar.ActionName;
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");

            // Turning approval off forces ApproverRoleId to NULL, which skips the role check. A
            // RAISERROR of severity 16 inside TRY jumps straight to CATCH, so the RETURN after it
            // is not reached; CATCH rolls back and re-raises. The UPDATE and the final SELECT
            // match on Id OR ActionCode. If the two identify different rules, both rows are
            // updated and both are returned.
            migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_SaveApprovalRule
    @Id int,
    @ActionCode nvarchar(80),
    @RequiresApproval bit,
    @ApproverRoleId int = NULL,
    @IsActive bit
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF @RequiresApproval = 0
        BEGIN
            SET @ApproverRoleId = NULL;
        END

        IF @ApproverRoleId IS NOT NULL AND (NOT EXISTS (SELECT 1 FROM dbo.Roles WHERE Id = @ApproverRoleId AND IsActive = 1))
        BEGIN
            RAISERROR('Approver role is not active or does not exist.', 16, 1);
            RETURN;
        END

        UPDATE dbo.ApprovalRules
        SET RequiresApproval = @RequiresApproval,
            ApproverRoleId = @ApproverRoleId,
            IsActive = @IsActive,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @Id OR ActionCode = @ActionCode;

        IF @@ROWCOUNT = 0
        BEGIN
            RAISERROR('Approval rule does not exist.', 16, 1);
            RETURN;
        END

        COMMIT TRANSACTION;

        SELECT ar.Id,
               ar.ActionCode,
               ar.ActionName,
               ar.GroupName,
               ar.Description,
               ar.RequiresApproval,
               ar.ApproverRoleId,
               COALESCE(r.Name, '') AS ApproverRoleName,
               COALESCE(ar.MinimumPermissionCode, '') AS MinimumPermissionCode,
               ar.IsActive,
               ar.DisplayOrder
        FROM dbo.ApprovalRules ar
        LEFT JOIN dbo.Roles r ON r.Id = ar.ApproverRoleId
        WHERE ar.Id = @Id OR ar.ActionCode = @ActionCode;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0
        BEGIN
            ROLLBACK TRANSACTION;
        END

        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END");
        }

        /// <summary>
        /// Both procedures are dropped before the table. IF EXISTS keeps each step from failing
        /// when its object is already gone.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_SaveApprovalRule;");
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetApprovalRules;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.ApprovalRules;");
        }
    }
}
