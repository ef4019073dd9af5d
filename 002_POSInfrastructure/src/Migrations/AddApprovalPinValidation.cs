/*
 * Installs a stored procedure that decides whether a POS action needs approval and, if it does,
 * checks a PIN against staff who hold the rule's approver role and are assigned to the given
 * outlet. The procedure text is kept in a constant so that Up can run it through Sql. Down removes
 * the procedure. The procedure reads the ApprovalRules table and its unique ActionCode index,
 * which are created by the approval-rules migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260430103000_AddApprovalPinValidation")]
    public class AddApprovalPinValidation : Migration
    {
        internal const string ValidateApprovalPinProcedure = @"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_ValidateApprovalPin
    @ActionCode nvarchar(80),
    @Pin nvarchar(12),
    @OutletId int
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        DECLARE @RuleId int;
        DECLARE @ActionName nvarchar(120);
        DECLARE @RequiresApproval bit;
        DECLARE @ApproverRoleId int;

        SELECT @RuleId = ar.Id,
               @ActionName = ar.ActionName,
               @RequiresApproval = ar.RequiresApproval,
               @ApproverRoleId = ar.ApproverRoleId
        FROM dbo.ApprovalRules ar
        WHERE ar.ActionCode = @ActionCode
          AND ar.IsActive = 1;

        IF @RuleId IS NULL OR @RequiresApproval = 0
        BEGIN
            SELECT CAST(0 AS bit) AS IsRequired,
                   CAST(1 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   COALESCE(@ActionName, @ActionCode) AS ActionName,
                   CAST('Approval is not required for this action.' AS nvarchar(250)) AS Message;
            RETURN;
        END

        IF @ApproverRoleId IS NULL
        BEGIN
            SELECT CAST(1 AS bit) AS IsRequired,
                   CAST(0 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   @ActionName AS ActionName,
                   CAST('Approval role is not configured.' AS nvarchar(250)) AS Message;
            RETURN;
        END

        SELECT TOP (1)
               CAST(1 AS bit) AS IsRequired,
               CAST(1 AS bit) AS IsApproved,
               su.Id AS ApprovedByStaffUserId,
               su.FullName AS ApprovedByName,
               @ActionName AS ActionName,
               CAST('Approved.' AS nvarchar(250)) AS Message
        FROM dbo.StaffUsers su
        INNER JOIN dbo.Roles r ON r.Id = su.RoleId
        INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
        WHERE su.IsActive = 1
          AND r.IsActive = 1
          AND su.RoleId = @ApproverRoleId
          AND suo.OutletId = @OutletId
          AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), ISNULL(@Pin, '')));

        IF @@ROWCOUNT = 0
        BEGIN
            SELECT CAST(1 AS bit) AS IsRequired,
                   CAST(0 AS bit) AS IsApproved,
                   CAST(NULL AS int) AS ApprovedByStaffUserId,
                   CAST('' AS nvarchar(120)) AS ApprovedByName,
                   @ActionName AS ActionName,
                   CAST('Invalid approval PIN or this staff user cannot approve for this outlet.' AS nvarchar(250)) AS Message;
        END
    END TRY
    BEGIN CATCH
        DECLARE @ErrorMessage nvarchar(4000) = ERROR_MESSAGE();
        DECLARE @ErrorSeverity int = ERROR_SEVERITY();
        DECLARE @ErrorState int = ERROR_STATE();
        RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState);
    END CATCH
END";

        /// <summary>
        /// CREATE OR ALTER lets this step replace an existing procedure body instead of failing
        /// when the procedure is already present.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(ValidateApprovalPinProcedure);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets the rollback succeed even when the procedure was never created.
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_ValidateApprovalPin;");
        }
    }
}
