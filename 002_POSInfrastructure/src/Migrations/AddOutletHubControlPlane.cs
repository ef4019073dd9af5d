/*
 * Creates two tables for outlet hubs. One holds a row per registered hub, with its token hash,
 * entitlement expiry and health counters. The other logs the sync operations that hubs upload.
 * Each CREATE runs only when OBJECT_ID finds no table of that name, so Up leaves existing tables
 * alone, and Down drops each table only if it is present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260722183000_AddOutletHubControlPlane")]
public class AddOutletHubControlPlane : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // HubId and TokenHash each have a unique index, so either value resolves to at most one
        // registration and a duplicate is rejected on insert. New registrations start with zero
        // counters, an empty LastError and the current UTC time in both timestamps. In the
        // operations table, the unique OperationId index stores an uploaded operation only once,
        // so a repeated upload fails on insert. New operations start as Received. The tenant,
        // outlet, status, Id index serves lookups of one outlet's operations in a given status, in
        // Id order.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletHubRegistrations
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OutletHubRegistrations PRIMARY KEY,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        HubId nvarchar(120) NOT NULL,
        HubName nvarchar(160) NOT NULL,
        TokenHash nvarchar(64) NOT NULL,
        AppVersion nvarchar(40) NOT NULL CONSTRAINT DF_OutletHubRegistrations_AppVersion DEFAULT N'',
        IsEnabled bit NOT NULL CONSTRAINT DF_OutletHubRegistrations_IsEnabled DEFAULT 1,
        EntitlementExpiresAtUtc datetime2 NOT NULL,
        PendingUploadCount bigint NOT NULL CONSTRAINT DF_OutletHubRegistrations_PendingUploadCount DEFAULT 0,
        FailedOperationCount bigint NOT NULL CONSTRAINT DF_OutletHubRegistrations_FailedOperationCount DEFAULT 0,
        LastSeenAtUtc datetime2 NULL,
        LastLocalTimeUtc datetime2 NULL,
        LastError nvarchar(1000) NOT NULL CONSTRAINT DF_OutletHubRegistrations_LastError DEFAULT N'',
        CreatedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletHubRegistrations_CreatedAtUtc DEFAULT SYSUTCDATETIME(),
        UpdatedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletHubRegistrations_UpdatedAtUtc DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_OutletHubRegistrations_Outlets_OutletId FOREIGN KEY (OutletId) REFERENCES dbo.Outlets(Id)
    );
    CREATE UNIQUE INDEX UX_OutletHubRegistrations_HubId ON dbo.OutletHubRegistrations(HubId);
    CREATE UNIQUE INDEX UX_OutletHubRegistrations_TokenHash ON dbo.OutletHubRegistrations(TokenHash);
    CREATE INDEX IX_OutletHubRegistrations_Tenant_Outlet_Enabled ON dbo.OutletHubRegistrations(ClientTenantId, OutletId, IsEnabled);
END;

IF OBJECT_ID(N'dbo.OutletCloudSyncOperations', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletCloudSyncOperations
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_OutletCloudSyncOperations PRIMARY KEY,
        OperationId uniqueidentifier NOT NULL,
        ClientTenantId int NOT NULL,
        OutletId int NOT NULL,
        HubId nvarchar(120) NOT NULL,
        DeviceId nvarchar(120) NOT NULL,
        LocalSequence bigint NOT NULL,
        EntityType nvarchar(120) NOT NULL,
        Action nvarchar(40) NOT NULL,
        EntityKey nvarchar(200) NOT NULL,
        PayloadJson nvarchar(max) NOT NULL,
        PayloadHash nvarchar(64) NOT NULL,
        OccurredAtUtc datetime2 NOT NULL,
        ReceivedAtUtc datetime2 NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_ReceivedAtUtc DEFAULT SYSUTCDATETIME(),
        ProcessingStatus nvarchar(24) NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_ProcessingStatus DEFAULT N'Received',
        ProcessedAtUtc datetime2 NULL,
        LastError nvarchar(1000) NOT NULL CONSTRAINT DF_OutletCloudSyncOperations_LastError DEFAULT N''
    );
    CREATE UNIQUE INDEX UX_OutletCloudSyncOperations_OperationId ON dbo.OutletCloudSyncOperations(OperationId);
    CREATE INDEX IX_OutletCloudSyncOperations_Tenant_Outlet_Status ON dbo.OutletCloudSyncOperations(ClientTenantId, OutletId, ProcessingStatus, Id);
END;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Neither table has a foreign key to the other, so they can be dropped in either order,
        // and each existence check only skips a table that is already gone.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.OutletCloudSyncOperations', N'U') IS NOT NULL DROP TABLE dbo.OutletCloudSyncOperations;
IF OBJECT_ID(N'dbo.OutletHubRegistrations', N'U') IS NOT NULL DROP TABLE dbo.OutletHubRegistrations;");
    }
}
