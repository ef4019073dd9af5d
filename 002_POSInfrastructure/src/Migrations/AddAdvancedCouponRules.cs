/*
 * Extends the coupon table with customer, category and product targeting, usage limits, approval
 * thresholds and day-and-time windows, and adds CouponCode and CouponName to Invoices. Its
 * migration ID sorts after AddDiscountCoupons, so EF Core applies it once dbo.DiscountCoupons
 * exists. Up runs two SQL batches. The first adds each column only when COL_LENGTH reports it
 * missing. The second adds foreign keys and indexes over the new id columns only when they are
 * absent, so running Up again on an updated database changes nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260620110000_AddAdvancedCouponRules")]
    public class AddAdvancedCouponRules : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL columns come with a named default, so SQL Server fills rows already in the
            // table: an existing coupon gets FirstOrderOnly = 0, SingleUsePerCustomer = 0 and
            // empty strings for CustomerPhone, ActiveDaysCsv, ActiveStartTime and ActiveEndTime,
            // while the nullable columns start as NULL.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponCode nvarchar(40) NULL;
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NULL
    ALTER TABLE dbo.Invoices ADD CouponName nvarchar(140) NULL;

IF COL_LENGTH('dbo.DiscountCoupons', 'CustomerId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CustomerId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'CustomerPhone') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CustomerPhone nvarchar(20) NOT NULL CONSTRAINT DF_DiscountCoupons_CustomerPhone DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'CategoryId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD CategoryId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ProductId') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ProductId int NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'FirstOrderOnly') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD FirstOrderOnly bit NOT NULL CONSTRAINT DF_DiscountCoupons_FirstOrderOnly DEFAULT 0;
IF COL_LENGTH('dbo.DiscountCoupons', 'SingleUsePerCustomer') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD SingleUsePerCustomer bit NOT NULL CONSTRAINT DF_DiscountCoupons_SingleUsePerCustomer DEFAULT 0;
IF COL_LENGTH('dbo.DiscountCoupons', 'ApprovalThresholdAmount') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ApprovalThresholdAmount decimal(18,2) NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ApprovalThresholdPercent') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ApprovalThresholdPercent decimal(9,2) NULL;
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveDaysCsv') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveDaysCsv nvarchar(60) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveDaysCsv DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveStartTime') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveStartTime nvarchar(5) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveStartTime DEFAULT N'';
IF COL_LENGTH('dbo.DiscountCoupons', 'ActiveEndTime') IS NULL
    ALTER TABLE dbo.DiscountCoupons ADD ActiveEndTime nvarchar(5) NOT NULL CONSTRAINT DF_DiscountCoupons_ActiveEndTime DEFAULT N'';");

            // Runs after the first batch, so CustomerId, CategoryId and ProductId are in place
            // when the keys and indexes name them. Each key uses ON DELETE SET NULL: deleting a
            // customer, category or product clears the matching id on its coupons instead of
            // failing. Index names are only unique per table, so the index checks also filter on
            // object_id; constraint names are unique per schema, so the key checks match on name
            // alone.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Customers_CustomerId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Customers_CustomerId FOREIGN KEY (CustomerId) REFERENCES dbo.Customers(Id) ON DELETE SET NULL;
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Categories_CategoryId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Categories_CategoryId FOREIGN KEY (CategoryId) REFERENCES dbo.Categories(Id) ON DELETE SET NULL;
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = N'FK_DiscountCoupons_Products_ProductId')
    ALTER TABLE dbo.DiscountCoupons ADD CONSTRAINT FK_DiscountCoupons_Products_ProductId FOREIGN KEY (ProductId) REFERENCES dbo.Products(Id) ON DELETE SET NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_CustomerId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_CustomerId ON dbo.DiscountCoupons(CustomerId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_CategoryId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_CategoryId ON dbo.DiscountCoupons(CategoryId);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ProductId' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ProductId ON dbo.DiscountCoupons(ProductId);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes only the two Invoices columns, each only if it exists, dropping CouponName
            // before CouponCode, the reverse of the order Up adds them.
            migrationBuilder.Sql(@"
IF COL_LENGTH('dbo.Invoices', 'CouponName') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN CouponName;
IF COL_LENGTH('dbo.Invoices', 'CouponCode') IS NOT NULL ALTER TABLE dbo.Invoices DROP COLUMN CouponCode;");
        }
    }
}
