/*
 * Seeds the permission catalogue and default role grants for serial, batch, warranty, variant and
 * expiry work. Up runs one SQL batch that first upserts the permission rows and then grants them
 * to roles by code. The grants can only be resolved after the permissions exist. Down is empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// Registers the migration against PosDbContext so EF Core applies it with that context's migration
/// history.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260719233000_AddRetailAuthorization")]
public sealed class AddRetailAuthorization : Migration
{
    /// <summary>
    /// Upserting and insert-if-missing make the batch safe to rerun against a database that already
    /// holds some of these rows.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The MERGE keys on Code: an existing permission gets its name, group, description and
        // order overwritten and is set active again, and a new one is inserted as active. The
        // grants table lists 25 pairs (OWNER 10, MANAGER 7, CASHIER 2, INVENTORY 6). The inner
        // joins drop any pair whose role or permission code has no row. NOT EXISTS skips
        // role/permission pairs already present, so a pair stored with IsAllowed=0 keeps that
        // value.
        migrationBuilder.Sql(@"
DECLARE @RetailPermissions TABLE(Code nvarchar(80),Name nvarchar(100),GroupName nvarchar(60),Description nvarchar(250),DisplayOrder int);
INSERT @RetailPermissions VALUES
(N'retail.traceability.view',N'View serial and batch inventory',N'Retail Inventory',N'View tenant and outlet scoped serial, IMEI, warranty, batch, and expiry records.',400),
(N'retail.serial.receive',N'Receive serial / IMEI stock',N'Retail Inventory',N'Receive unique serialized devices through GRN.',410),
(N'retail.serial.sell',N'Sell serial / IMEI stock',N'Retail POS',N'Scan and sell an available serialized device.',420),
(N'retail.serial.return',N'Return serial / IMEI stock',N'Retail POS',N'Return the exact serialized device from its original invoice.',430),
(N'retail.batch.receive',N'Receive batch stock',N'Retail Inventory',N'Receive batch and expiry controlled stock through GRN.',440),
(N'retail.batch.sell',N'Sell batch stock',N'Retail POS',N'Sell valid batch stock using FEFO allocation.',450),
(N'retail.batch.return',N'Return batch stock',N'Retail POS',N'Restore the original invoice batch allocation.',460),
(N'retail.warranty.view',N'View warranty details',N'Retail Inventory',N'View serialized item warranty and original invoice details.',470),
(N'retail.variants.manage',N'Manage retail variants',N'Retail Masters',N'Create size, colour, model, and storage variant matrices.',480),
(N'retail.expiry.view',N'View expiry alerts',N'Retail Inventory',N'View expiring and expired batch inventory.',490);
MERGE dbo.Permissions t USING @RetailPermissions s ON t.Code=s.Code
WHEN MATCHED THEN UPDATE SET Name=s.Name,GroupName=s.GroupName,Description=s.Description,DisplayOrder=s.DisplayOrder,IsActive=1
WHEN NOT MATCHED THEN INSERT(Code,Name,GroupName,Description,DisplayOrder,IsActive) VALUES(s.Code,s.Name,s.GroupName,s.Description,s.DisplayOrder,1);

DECLARE @DefaultGrants TABLE(RoleCode nvarchar(40),PermissionCode nvarchar(80));
INSERT @DefaultGrants VALUES
(N'OWNER',N'retail.traceability.view'),(N'OWNER',N'retail.serial.receive'),(N'OWNER',N'retail.serial.sell'),(N'OWNER',N'retail.serial.return'),(N'OWNER',N'retail.batch.receive'),(N'OWNER',N'retail.batch.sell'),(N'OWNER',N'retail.batch.return'),(N'OWNER',N'retail.warranty.view'),(N'OWNER',N'retail.variants.manage'),(N'OWNER',N'retail.expiry.view'),
(N'MANAGER',N'retail.traceability.view'),(N'MANAGER',N'retail.serial.sell'),(N'MANAGER',N'retail.serial.return'),(N'MANAGER',N'retail.batch.sell'),(N'MANAGER',N'retail.batch.return'),(N'MANAGER',N'retail.warranty.view'),(N'MANAGER',N'retail.expiry.view'),
(N'CASHIER',N'retail.serial.sell'),(N'CASHIER',N'retail.batch.sell'),
(N'INVENTORY',N'retail.traceability.view'),(N'INVENTORY',N'retail.serial.receive'),(N'INVENTORY',N'retail.batch.receive'),(N'INVENTORY',N'retail.warranty.view'),(N'INVENTORY',N'retail.variants.manage'),(N'INVENTORY',N'retail.expiry.view');
INSERT dbo.RolePermissions(RoleId,PermissionId,IsAllowed)
SELECT r.Id,p.Id,1 FROM @DefaultGrants g JOIN dbo.Roles r ON r.Code=g.RoleCode JOIN dbo.Permissions p ON p.Code=g.PermissionCode
WHERE NOT EXISTS(SELECT 1 FROM dbo.RolePermissions rp WHERE rp.RoleId=r.Id AND rp.PermissionId=p.Id);");
    }

    /// <summary>
    /// Rolling back leaves the permission and grant rows in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
