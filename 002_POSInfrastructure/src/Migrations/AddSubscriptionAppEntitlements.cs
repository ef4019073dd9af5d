/*
 * Adds a JSON column of per-app entitlements to tenant subscriptions and fills it from each row's
 * existing capacity limits; Down removes it. Both directions test for the column first, so a rerun
 * skips the schema change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260728200000_AddSubscriptionAppEntitlements")]
public class AddSubscriptionAppEntitlements : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The backfill builds seven entries: OUTLET_HUB takes MaxOutlets, REPORTS takes MaxUsers
        // and the other five take MaxDevicesPerOutlet. For example, a row with MaxDevicesPerOutlet
        // 4, MaxOutlets 2 and MaxUsers 10 gives WINDOWS_POS 4, OUTLET_HUB 2 and REPORTS 10. Only
        // blank, '[]' or non-JSON values are replaced, which keeps entitlements that are already
        // set.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AppEntitlementsJson') IS NULL
BEGIN
    ALTER TABLE dbo.TenantSubscriptions
        ADD AppEntitlementsJson nvarchar(max) NOT NULL
            CONSTRAINT DF_TenantSubscriptions_AppEntitlementsJson DEFAULT N'[]';
END;

UPDATE dbo.TenantSubscriptions
SET AppEntitlementsJson = CONCAT(
    N'[{""AppCode"":""WINDOWS_POS"",""DisplayName"":""Windows POS"",""AllowedCount"":', MaxDevicesPerOutlet,
    N'},{""AppCode"":""CAPTAIN"",""DisplayName"":""Captain app"",""AllowedCount"":', MaxDevicesPerOutlet,
    N'},{""AppCode"":""PRINT_BRIDGE"",""DisplayName"":""Print Bridge"",""AllowedCount"":', MaxDevicesPerOutlet,
    N'},{""AppCode"":""OUTLET_HUB"",""DisplayName"":""Outlet Hub"",""AllowedCount"":', MaxOutlets,
    N'},{""AppCode"":""TABLET_POS"",""DisplayName"":""Tablet POS"",""AllowedCount"":', MaxDevicesPerOutlet,
    N'},{""AppCode"":""REPORTS"",""DisplayName"":""Reports app"",""AllowedCount"":', MaxUsers,
    N'},{""AppCode"":""FUTURE_APP"",""DisplayName"":""Future apps"",""AllowedCount"":', MaxDevicesPerOutlet,
    N'}]')
WHERE NULLIF(LTRIM(RTRIM(AppEntitlementsJson)), N'') IS NULL
   OR AppEntitlementsJson = N'[]'
   OR ISJSON(AppEntitlementsJson) = 0;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The default constraint is dropped first because SQL Server will not drop a column that a
        // default constraint is still bound to.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AppEntitlementsJson') IS NOT NULL
BEGIN
    ALTER TABLE dbo.TenantSubscriptions
        DROP CONSTRAINT IF EXISTS DF_TenantSubscriptions_AppEntitlementsJson;
    ALTER TABLE dbo.TenantSubscriptions DROP COLUMN AppEntitlementsJson;
END;");
    }
}
