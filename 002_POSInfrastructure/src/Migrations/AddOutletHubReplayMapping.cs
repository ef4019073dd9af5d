/*
 * Adds a nullable CloudEntityId to uploaded sync operations and an OperationalDataReady flag to
 * hub registrations. COL_LENGTH returns NULL for a missing column, so each ALTER and DROP runs
 * only when it is needed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260723123000_AddOutletHubReplayMapping")]
public class AddOutletHubReplayMapping : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The flag is NOT NULL with a default, so existing registrations get 0 when it is added.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.OutletCloudSyncOperations', N'CloudEntityId') IS NULL
    ALTER TABLE dbo.OutletCloudSyncOperations ADD CloudEntityId int NULL;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'OperationalDataReady') IS NULL
    ALTER TABLE dbo.OutletHubRegistrations ADD OperationalDataReady bit NOT NULL
        CONSTRAINT DF_OutletHubRegistrations_OperationalDataReady DEFAULT 0;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The named default constraint is dropped first, because SQL Server will not drop a column
        // that a constraint depends on.
        migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.OutletCloudSyncOperations', N'CloudEntityId') IS NOT NULL
    ALTER TABLE dbo.OutletCloudSyncOperations DROP COLUMN CloudEntityId;
IF COL_LENGTH(N'dbo.OutletHubRegistrations', N'OperationalDataReady') IS NOT NULL
BEGIN
    ALTER TABLE dbo.OutletHubRegistrations DROP CONSTRAINT DF_OutletHubRegistrations_OperationalDataReady;
    ALTER TABLE dbo.OutletHubRegistrations DROP COLUMN OperationalDataReady;
END;");
    }
}
