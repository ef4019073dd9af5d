/*
 * Creates dbo.DiscountCoupons, a coupon table scoped by tenant and optionally by outlet. It holds
 * a discount type defaulting to N'Amount', a value, an optional cap, a minimum subtotal, a
 * redemption limit and counter, and a validity window. The table is created only when missing, and
 * a second batch adds each index only when it is absent.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260619193000_AddDiscountCoupons")]
    public class AddDiscountCoupons : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // OutletId may be NULL and is set to NULL when its outlet is deleted; StartsAt must be
            // given while ExpiresAt may be NULL. RedeemedCount starts at 0 and IsActive at 1, so a
            // new row counts as active until changed.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.DiscountCoupons', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DiscountCoupons
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_DiscountCoupons PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NULL,
        Code nvarchar(40) NOT NULL,
        Name nvarchar(140) NOT NULL,
        DiscountType nvarchar(20) NOT NULL CONSTRAINT DF_DiscountCoupons_DiscountType DEFAULT N'Amount',
        Value decimal(18,2) NOT NULL,
        MaximumDiscount decimal(18,2) NULL,
        MinimumSubtotal decimal(18,2) NOT NULL CONSTRAINT DF_DiscountCoupons_MinimumSubtotal DEFAULT 0,
        MaxRedemptions int NULL,
        RedeemedCount int NOT NULL CONSTRAINT DF_DiscountCoupons_RedeemedCount DEFAULT 0,
        StartsAt datetime2 NOT NULL,
        ExpiresAt datetime2 NULL,
        IsActive bit NOT NULL CONSTRAINT DF_DiscountCoupons_IsActive DEFAULT 1,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_DiscountCoupons_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_DiscountCoupons_UpdatedAt DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_DiscountCoupons_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id) ON DELETE SET NULL
    );
END;");

            // The unique index lets a code repeat across tenants but not within one: tenant 1 and
            // tenant 2 may each hold code X, yet tenant 1 cannot hold it twice. SQL Server treats
            // NULLs as equal here, so rows with no ClientTenantId also share a single set of
            // codes.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ClientTenantId_Code' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE UNIQUE INDEX IX_DiscountCoupons_ClientTenantId_Code ON dbo.DiscountCoupons(ClientTenantId, Code);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ClientTenantId_OutletId_IsActive' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ClientTenantId_OutletId_IsActive ON dbo.DiscountCoupons(ClientTenantId, OutletId, IsActive);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_DiscountCoupons_ExpiresAt' AND object_id = OBJECT_ID(N'dbo.DiscountCoupons'))
    CREATE INDEX IX_DiscountCoupons_ExpiresAt ON dbo.DiscountCoupons(ExpiresAt);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.DiscountCoupons;");
        }
    }
}
