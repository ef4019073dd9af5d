/*
 * Creates dbo.ApprovalOtpRequests, a table of one-time codes requested for an approval action at
 * an outlet. It holds the code, its expiry, when it was consumed and who asked, with text columns
 * for outlet, approver role, customer and requester names beside their ids. The table and each
 * index are created only when missing, and Down drops the table outright.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260616123000_AddApprovalOtpRequests")]
    public class AddApprovalOtpRequests : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id, ActionCode, ActionName, OutletId, OtpCode and ExpiresAt have no default, so each
            // insert must supply them. The other text columns fall back to N'' and CreatedAt to
            // SYSUTCDATETIME(), a UTC time. The three keys declare no ON DELETE action, so
            // deleting an approval rule, role or outlet that a request still refers to fails. The
            // Pending index leads with ActionCode then OutletId, so it serves lookups that filter
            // on both before narrowing by ExpiresAt.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ApprovalOtpRequests', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.ApprovalOtpRequests
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_ApprovalOtpRequests PRIMARY KEY,
        ClientTenantId int NULL,
        ApprovalRuleId int NULL,
        ActionCode nvarchar(80) NOT NULL,
        ActionName nvarchar(120) NOT NULL,
        ApproverRoleId int NULL,
        ApproverRoleName nvarchar(80) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_ApproverRoleName DEFAULT N'',
        OutletId int NOT NULL,
        OutletName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_OutletName DEFAULT N'',
        BillToken nvarchar(32) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_BillToken DEFAULT N'',
        TableCode nvarchar(30) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_TableCode DEFAULT N'',
        CustomerName nvarchar(140) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_CustomerName DEFAULT N'',
        Amount decimal(18,2) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_Amount DEFAULT 0,
        Reason nvarchar(250) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_Reason DEFAULT N'',
        OtpCode nvarchar(8) NOT NULL,
        RecipientSummary nvarchar(500) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_RecipientSummary DEFAULT N'',
        RequestedByUserId int NULL,
        RequestedByStaffUserId int NULL,
        RequestedByName nvarchar(120) NOT NULL CONSTRAINT DF_ApprovalOtpRequests_RequestedByName DEFAULT N'',
        ExpiresAt datetime2 NOT NULL,
        ConsumedAt datetime2 NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_ApprovalOtpRequests_CreatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_ApprovalOtpRequests_ApprovalRules_ApprovalRuleId FOREIGN KEY (ApprovalRuleId) REFERENCES dbo.ApprovalRules(Id),
        CONSTRAINT FK_ApprovalOtpRequests_Roles_ApproverRoleId FOREIGN KEY (ApproverRoleId) REFERENCES dbo.Roles(Id),
        CONSTRAINT FK_ApprovalOtpRequests_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
END

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ApprovalOtpRequests_Pending' AND object_id = OBJECT_ID(N'dbo.ApprovalOtpRequests'))
    CREATE INDEX IX_ApprovalOtpRequests_Pending ON dbo.ApprovalOtpRequests (ActionCode, OutletId, ExpiresAt, ConsumedAt);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ApprovalOtpRequests_ClientTenantId' AND object_id = OBJECT_ID(N'dbo.ApprovalOtpRequests'))
    CREATE INDEX IX_ApprovalOtpRequests_ClientTenantId ON dbo.ApprovalOtpRequests (ClientTenantId);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and keys, and IF EXISTS lets Down run
            // when the table is already gone.
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.ApprovalOtpRequests;");
        }
    }
}
