/*
 * Adds an approval audit trail to the SQL Server schema through raw SQL scripts. Up creates the
 * ApprovalAuditLogs table and its indexes, a read procedure for owner admins, and a new version of
 * the PIN validation procedure that records each check it makes. The validation procedure writes
 * one row per call and the read procedure returns the newest rows, so the table is the only state
 * the two share. Down puts back the earlier validation procedure before it drops the read
 * procedure and the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// EF Core applies migrations in order of this ID and binds this one to PosDbContext. The
    /// ApprovalRules, StaffUsers and Outlets tables that the foreign keys point to must already
    /// exist when it runs.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260501113000_AddApprovalAuditLog")]
    public class AddApprovalAuditLog : Migration
    {
        /// <summary>
        /// Each script is either guarded by an existence check or uses CREATE OR ALTER, so running
        /// Up against a database that already has the table, indexes or procedures does not fail.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The OBJECT_ID and sys.indexes checks skip a table or index that already exists. Text
            // columns default to '' and CreatedAt defaults to the current UTC time. Each index
            // pairs one filter column with CreatedAt DESC, which matches reads that return the
            // newest rows first.
            migrationBuilder.Sql("""
IF OBJECT_ID('dbo.ApprovalAuditLogs', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalAuditLogs
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_ApprovalAuditLogs PRIMARY KEY,
        ClientTenantId int NULL,
        ApprovalRuleId int NULL,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        IsRequired bit NOT NULL,
        IsApproved bit NOT NULL,
        ApprovedByStaffUserId int NULL,
        ApprovedByName nvarchar(120) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_ApprovedByName DEFAULT '',
        OutletId int NULL,
        OutletName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_OutletName DEFAULT '',
        BillToken nvarchar(32) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_BillToken DEFAULT '',
        TableCode nvarchar(30) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_TableCode DEFAULT '',
        Message nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_Message DEFAULT '',
        Reason nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalAuditLogs_Reason DEFAULT '',
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ApprovalAuditLogs_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ApprovalAuditLogs_ApprovalRules_ApprovalRuleId FOREIGN KEY (ApprovalRuleId) REFERENCES dbo.ApprovalRules(Id),
        CONSTRAINT FK_ApprovalAuditLogs_StaffUsers_ApprovedByStaffUserId FOREIGN KEY (ApprovedByStaffUserId) REFERENCES dbo.StaffUsers(Id),
        CONSTRAINT FK_ApprovalAuditLogs_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_ClientTenantId_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_ClientTenantId_CreatedAt ON dbo.ApprovalAuditLogs(ClientTenantId, CreatedAt DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_OutletId_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_OutletId_CreatedAt ON dbo.ApprovalAuditLogs(OutletId, CreatedAt DESC);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ApprovalAuditLogs_ActionCode_CreatedAt' AND object_id = OBJECT_ID('dbo.ApprovalAuditLogs'))
    CREATE INDEX IX_ApprovalAuditLogs_ActionCode_CreatedAt ON dbo.ApprovalAuditLogs(ActionCode, CreatedAt DESC);
""");

            // @Take is clamped to 25 through 500, and NULL counts as 25: for example, 10 becomes
            // 25, 1000 becomes 500 and 200 stays 200. A NULL tenant returns rows from every
            // tenant. Id DESC orders rows that share the same CreatedAt.
            migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetApprovalAuditLogs
    @ClientTenantId int = NULL,
    @Take int = 200
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SET @Take = CASE WHEN @Take IS NULL OR @Take < 25 THEN 25 WHEN @Take > 500 THEN 500 ELSE @Take END;

        SELECT TOP (@Take)
               Id,
               ActionCode,
               ActionName,
               IsRequired,
               IsApproved,
               ApprovedByStaffUserId,
               ApprovedByName,
               OutletId,
               OutletName,
               BillToken,
               TableCode,
               Message,
               Reason,
               CreatedAt
        FROM dbo.ApprovalAuditLogs
        WHERE @ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId
        ORDER BY CreatedAt DESC, Id DESC;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");

            // The tenant comes from the argument if given, otherwise from the outlet, otherwise
            // from the approving staff user. Checks run in order: no active rule, or a rule not
            // requiring approval, approves at once. A missing approver role denies, and so does an
            // outlet not matched for the tenant. Otherwise approval needs an active staff user
            // with that role, assigned to the outlet, whose PinHash equals SHA2_256 over the PIN's
            // UTF-16 bytes, where a NULL PIN is hashed as empty. Each outcome is logged before
            // commit, and the result row is selected only after commit.
            migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_ValidateApprovalPin
    @ActionCode nvarchar(80),
    @Pin nvarchar(12),
    @OutletId int,
    @BillToken nvarchar(32) = NULL,
    @TableCode nvarchar(30) = NULL,
    @Reason nvarchar(250) = NULL,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @RuleId int;
        DECLARE @ActionName nvarchar(120);
        DECLARE @RequiresApproval bit = 1;
        DECLARE @ApproverRoleId int;
        DECLARE @IsApproved bit = 0;
        DECLARE @ApprovedByStaffUserId int;
        DECLARE @ApprovedByName nvarchar(120) = '';
        DECLARE @Message nvarchar(250) = '';
        DECLARE @OutletName nvarchar(140) = '';
        DECLARE @ResolvedClientTenantId int = @ClientTenantId;

        SELECT @OutletName = o.Name,
               @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, o.ClientTenantId)
        FROM dbo.Outlets o
        WHERE o.Id = @OutletId
          AND (@ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId);

        SELECT @RuleId = ar.Id,
               @ActionName = ar.ActionName,
               @RequiresApproval = ar.RequiresApproval,
               @ApproverRoleId = ar.ApproverRoleId
        FROM dbo.ApprovalRules ar
        WHERE ar.ActionCode = @ActionCode
          AND ar.IsActive = 1;

        SET @ActionName = COALESCE(@ActionName, @ActionCode);

        IF @RuleId IS NULL OR @RequiresApproval = 0
        BEGIN
            SET @RequiresApproval = 0;
            SET @IsApproved = 1;
            SET @Message = 'Approval is not required for this action.';
        END
        ELSE IF @ApproverRoleId IS NULL
        BEGIN
            SET @Message = 'Approval role is not configured.';
        END
        ELSE IF @OutletName = ''
        BEGIN
            SET @Message = 'Selected outlet was not found for this client.';
        END
        ELSE
        BEGIN
            SELECT TOP (1)
                   @IsApproved = CAST(1 AS bit),
                   @ApprovedByStaffUserId = su.Id,
                   @ApprovedByName = su.FullName,
                   @ResolvedClientTenantId = COALESCE(@ResolvedClientTenantId, su.ClientTenantId),
                   @Message = 'Approved.'
            FROM dbo.StaffUsers su
            INNER JOIN dbo.Roles r ON r.Id = su.RoleId
            INNER JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId = su.Id
            WHERE su.IsActive = 1
              AND r.IsActive = 1
              AND su.RoleId = @ApproverRoleId
              AND suo.OutletId = @OutletId
              AND (@ClientTenantId IS NULL OR su.ClientTenantId = @ClientTenantId)
              AND su.PinHash = HASHBYTES('SHA2_256', CONVERT(varbinary(max), ISNULL(@Pin, '')));

            IF @IsApproved = 0
            BEGIN
                SET @Message = 'Invalid approval PIN or this staff user cannot approve for this outlet.';
            END
        END

        INSERT INTO dbo.ApprovalAuditLogs
        (
            ClientTenantId, ApprovalRuleId, ActionCode, ActionName, IsRequired, IsApproved,
            ApprovedByStaffUserId, ApprovedByName, OutletId, OutletName, BillToken, TableCode,
            Message, Reason, CreatedAt
        )
        VALUES
        (
            @ResolvedClientTenantId, @RuleId, @ActionCode, @ActionName, @RequiresApproval, @IsApproved,
            @ApprovedByStaffUserId, COALESCE(@ApprovedByName, ''), @OutletId, COALESCE(@OutletName, ''),
            COALESCE(@BillToken, ''), COALESCE(@TableCode, ''), @Message, COALESCE(@Reason, ''), SYSUTCDATETIME()
        );

        COMMIT TRANSACTION;

        SELECT CAST(@RequiresApproval AS bit) AS IsRequired,
               CAST(@IsApproved AS bit) AS IsApproved,
               @ApprovedByStaffUserId AS ApprovedByStaffUserId,
               COALESCE(@ApprovedByName, '') AS ApprovedByName,
               @ActionName AS ActionName,
               @Message AS Message;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        }

        /// <summary>
        /// Down removes only the objects this migration created. It leaves the referenced
        /// ApprovalRules, StaffUsers and Outlets tables untouched.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The version Up wrote logs to the table dropped below, so the earlier one comes back.
            migrationBuilder.Sql(AddApprovalPinValidation.ValidateApprovalPinProcedure);
            // This procedure only reads from the log table, so nothing else depends on it. IF
            // EXISTS keeps Down from failing when the procedure is already gone.
            migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetApprovalAuditLogs;");
            // Dropping the table also removes its indexes and foreign keys, and every audit row
            // recorded so far is lost with it.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.ApprovalAuditLogs;");
        }
    }
}
