/*
 * Adds refund settlement columns to Invoices: a link to the original invoice by id and number,
 * plus a refund method, amount, reference number and status. Up adds each missing column, then an
 * index and a self-referencing foreign key on OriginalInvoiceId, each guarded by an existence
 * check. Down removes them in the reverse order of their dependencies.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620123000_AddInvoiceRefundSettlement")]
    public class AddInvoiceRefundSettlement : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RefundAmount and RefundStatus are NOT NULL with named defaults, so existing invoices
            // get 0 and N'', while the other new columns start as NULL. The key declares no ON
            // DELETE action, so OriginalInvoiceId must be NULL or the Id of an existing invoice.
            // An invoice that another names as its original cannot be deleted while that link
            // remains. The index serves lookups of invoices pointing at a given original,
            // including the check SQL Server makes on such deletes.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceId int NULL;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD OriginalInvoiceNumber nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundMethod int NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundAmount decimal(18,2) NOT NULL CONSTRAINT DF_Invoices_RefundAmount DEFAULT 0;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundReferenceNumber nvarchar(80) NULL;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NULL
    ALTER TABLE dbo.Invoices ADD RefundStatus nvarchar(30) NOT NULL CONSTRAINT DF_Invoices_RefundStatus DEFAULT N'';

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    CREATE INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices(OriginalInvoiceId);

IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices ADD CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId FOREIGN KEY (OriginalInvoiceId) REFERENCES dbo.Invoices(Id);");
        }

        /// <summary>
        /// The foreign key is dropped first, then the index, then the defaults and the columns. SQL
        /// Server refuses to drop a column that a constraint or index still uses.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The named defaults DF_Invoices_RefundAmount and DF_Invoices_RefundStatus go before
            // their columns, since SQL Server refuses to drop a column a default is bound to.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_Invoices_Invoices_OriginalInvoiceId')
    ALTER TABLE dbo.Invoices DROP CONSTRAINT FK_Invoices_Invoices_OriginalInvoiceId;
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Invoices_OriginalInvoiceId' AND object_id = OBJECT_ID(N'dbo.Invoices'))
    DROP INDEX IX_Invoices_OriginalInvoiceId ON dbo.Invoices;
IF OBJECT_ID(N'dbo.DF_Invoices_RefundStatus', N'D') IS NOT NULL ALTER TABLE dbo.Invoices DROP CONSTRAINT DF_Invoices_RefundStatus;
IF OBJECT_ID(N'dbo.DF_Invoices_RefundAmount', N'D') IS NOT NULL ALTER TABLE dbo.Invoices DROP CONSTRAINT DF_Invoices_RefundAmount;
IF COL_LENGTH('dbo.Invoices', 'RefundStatus') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundStatus;
IF COL_LENGTH('dbo.Invoices', 'RefundReferenceNumber') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundReferenceNumber;
IF COL_LENGTH('dbo.Invoices', 'RefundAmount') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundAmount;
IF COL_LENGTH('dbo.Invoices', 'RefundMethod') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN RefundMethod;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceNumber') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN OriginalInvoiceNumber;
IF COL_LENGTH('dbo.Invoices', 'OriginalInvoiceId') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN OriginalInvoiceId;");
        }
    }
}
