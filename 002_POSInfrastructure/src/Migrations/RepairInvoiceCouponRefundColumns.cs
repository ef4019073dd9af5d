/*
 * Adds to Invoices any missing coupon or refund column, the OriginalInvoiceId index and the
 * self-referencing key defined by AddAdvancedCouponRules and AddInvoiceRefundSettlement. Each is
 * added only when missing, so a database lacking some of them ends up with the full set, and one
 * that has them all is left untouched. Its ID sorts after both of those migrations, and Down makes
 * no change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620180500_RepairInvoiceCouponRefundColumns")]
    public class RepairInvoiceCouponRefundColumns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The defaults carry a _Repair suffix, so a column added here has a differently named
            // default from one AddInvoiceRefundSettlement creates, and dropping RefundAmount or
            // RefundStatus added here means first dropping the _Repair default. Example: an
            // Invoices table missing only RefundStatus gets that column with
            // DF_Invoices_RefundStatus_Repair, and every other statement is skipped.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponCode nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponName nvarchar(140) NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceId int NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceNumber nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundMethod int NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_RefundAmount_Repair DEFAULT 0;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundReferenceNumber nvarchar(80) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundStatus nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_RefundStatus_Repair DEFAULT N'';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices(OriginalInvoiceId);

IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices ADD CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId FOREIGN KEY (OriginalInvoiceId) REFERENCES dbo.Invoices(Id);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
