/*
 * Moves tenant subscriptions onto a plan catalogue and a lifecycle model. Up creates and seeds the
 * plan table and adds billing, grace, cancellation and version columns to tenant subscriptions. It
 * then fills those columns from the plans and adds an event history table. Next it cancels extra
 * current subscriptions so each tenant keeps at most one, and a filtered unique index then holds
 * that rule. Down restores the narrower index and removes the policy predicates, the event table
 * and the plan table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260723213000_ProductionSubscriptionLifecycle")]
public class ProductionSubscriptionLifecycle : Migration
{
    /// <summary>
    /// Up is split into two Sql batches because SQL Server compiles a whole batch before running
    /// it, and the update in the second batch reads columns the first batch adds. The second batch
    /// also creates the event table. If the TenantFoundationPolicy security policy exists and has
    /// no predicate on that table yet, the table gets a filter predicate that hides rows whose
    /// ClientTenantId Security.fn_TenantAccess rejects, and a block predicate that rejects such
    /// rows on insert.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The MERGE seeds four plans by Code. On a match it refreshes the name, description,
        // limits and display order, but keeps the stored price, currency and IsActive. New rows
        // take every seeded value: TRIAL is priced at 0 and the others have no price. The columns
        // added after it are NOT NULL with defaults, so existing subscriptions get Currency INR,
        // AutoRenew 0, Version 1 and MaxDevicesPerOutlet 2, until the update below sets the cycle
        // and device limit.
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.SubscriptionPlans', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SubscriptionPlans
    (
        Code nvarchar(40) NOT NULL CONSTRAINT PK_SubscriptionPlans PRIMARY KEY,
        Name nvarchar(80) NOT NULL,
        Description nvarchar(300) NOT NULL CONSTRAINT DF_SubscriptionPlans_Description DEFAULT N'',
        MonthlyPrice decimal(18,2) NULL,
        AnnualPrice decimal(18,2) NULL,
        Currency nvarchar(3) NOT NULL CONSTRAINT DF_SubscriptionPlans_Currency DEFAULT N'INR',
        MaxOutlets int NOT NULL,
        MaxUsers int NOT NULL,
        MaxDevicesPerOutlet int NOT NULL CONSTRAINT DF_SubscriptionPlans_MaxDevices DEFAULT 2,
        IsActive bit NOT NULL CONSTRAINT DF_SubscriptionPlans_Active DEFAULT 1,
        DisplayOrder int NOT NULL CONSTRAINT DF_SubscriptionPlans_Order DEFAULT 0,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionPlans_Created DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionPlans_Updated DEFAULT SYSUTCDATETIME()
    );
END;

MERGE dbo.SubscriptionPlans AS target
USING (VALUES
 (N'TRIAL',N'Free trial',N'Evaluate GaldaNo with one outlet and a small team.',0,0,N'INR',1,5,2,1,10),
 (N'STARTER',N'Starter',N'Billing, GST and inventory for a single outlet.',NULL,NULL,N'INR',1,10,3,1,20),
 (N'BUSINESS',N'Business',N'Multi-outlet operations, controls and reporting.',NULL,NULL,N'INR',5,50,5,1,30),
 (N'ENTERPRISE',N'Enterprise',N'Custom capacity, rollout and support for larger businesses.',NULL,NULL,N'INR',100,1000,20,1,40)
) source(Code,Name,Description,MonthlyPrice,AnnualPrice,Currency,MaxOutlets,MaxUsers,MaxDevicesPerOutlet,IsActive,DisplayOrder)
ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,Description=source.Description,MaxOutlets=source.MaxOutlets,
 MaxUsers=source.MaxUsers,MaxDevicesPerOutlet=source.MaxDevicesPerOutlet,DisplayOrder=source.DisplayOrder,UpdatedAt=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT(Code,Name,Description,MonthlyPrice,AnnualPrice,Currency,MaxOutlets,MaxUsers,MaxDevicesPerOutlet,IsActive,DisplayOrder)
 VALUES(source.Code,source.Name,source.Description,source.MonthlyPrice,source.AnnualPrice,source.Currency,source.MaxOutlets,source.MaxUsers,source.MaxDevicesPerOutlet,source.IsActive,source.DisplayOrder);

IF COL_LENGTH(N'dbo.TenantSubscriptions', N'BillingCycle') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD BillingCycle nvarchar(20) NOT NULL CONSTRAINT DF_TenantSubscriptions_BillingCycle DEFAULT N'Trial';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Amount') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Amount decimal(18,2) NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Currency') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Currency nvarchar(3) NOT NULL CONSTRAINT DF_TenantSubscriptions_Currency DEFAULT N'INR';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'GraceEndsAt') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD GraceEndsAt datetime2 NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'AutoRenew') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD AutoRenew bit NOT NULL CONSTRAINT DF_TenantSubscriptions_AutoRenew DEFAULT 0;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancelAtPeriodEnd') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancelAtPeriodEnd bit NOT NULL CONSTRAINT DF_TenantSubscriptions_CancelAtEnd DEFAULT 0;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancelledAt') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancelledAt datetime2 NULL;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'CancellationReason') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD CancellationReason nvarchar(500) NOT NULL CONSTRAINT DF_TenantSubscriptions_CancelReason DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'ExternalReference') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD ExternalReference nvarchar(120) NOT NULL CONSTRAINT DF_TenantSubscriptions_ExternalRef DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Notes') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Notes nvarchar(1000) NOT NULL CONSTRAINT DF_TenantSubscriptions_Notes DEFAULT N'';
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'MaxDevicesPerOutlet') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD MaxDevicesPerOutlet int NOT NULL CONSTRAINT DF_TenantSubscriptions_MaxDevices DEFAULT 2;
IF COL_LENGTH(N'dbo.TenantSubscriptions', N'Version') IS NULL ALTER TABLE dbo.TenantSubscriptions ADD Version bigint NOT NULL CONSTRAINT DF_TenantSubscriptions_Version DEFAULT 1;");

        // Plan code TRIAL gets billing cycle Trial and any other code gets Monthly.
        // MaxDevicesPerOutlet takes the plan's value, or keeps 2 when no plan matches; a STARTER
        // row gets 3. Among a tenant's Trial, Active, PastDue and GracePeriod rows, Active ranks
        // first, then GracePeriod, PastDue and Trial, then newest UpdatedAt, then highest Id.
        // Every row after the first is cancelled, and existing CancelledAt values and reasons are
        // kept. So Active plus Trial keeps the Active row. The old index is dropped first and
        // rebuilt with the wider status set only after this cleanup, since duplicates would block
        // its creation.
        migrationBuilder.Sql(@"UPDATE s SET BillingCycle=CASE WHEN s.PlanCode=N'TRIAL' THEN N'Trial' ELSE N'Monthly' END,
 MaxDevicesPerOutlet=COALESCE(p.MaxDevicesPerOutlet,s.MaxDevicesPerOutlet)
FROM dbo.TenantSubscriptions s LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode;

IF OBJECT_ID(N'dbo.TenantSubscriptionEvents', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TenantSubscriptionEvents
    (
        Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_TenantSubscriptionEvents PRIMARY KEY,
        ClientTenantId int NOT NULL,
        TenantSubscriptionId int NULL,
        EventType nvarchar(40) NOT NULL,
        FromStatus nvarchar(30) NOT NULL CONSTRAINT DF_SubscriptionEvents_From DEFAULT N'',
        ToStatus nvarchar(30) NOT NULL CONSTRAINT DF_SubscriptionEvents_To DEFAULT N'',
        PlanCode nvarchar(40) NOT NULL CONSTRAINT DF_SubscriptionEvents_Plan DEFAULT N'',
        Reason nvarchar(500) NOT NULL CONSTRAINT DF_SubscriptionEvents_Reason DEFAULT N'',
        ActorUserId int NULL,
        ActorName nvarchar(160) NOT NULL CONSTRAINT DF_SubscriptionEvents_Actor DEFAULT N'System',
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_SubscriptionEvents_Created DEFAULT SYSUTCDATETIME(),
        CONSTRAINT FK_SubscriptionEvents_Client FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),
        CONSTRAINT FK_SubscriptionEvents_Subscription FOREIGN KEY(TenantSubscriptionId) REFERENCES dbo.TenantSubscriptions(Id)
    );
    CREATE INDEX IX_SubscriptionEvents_Tenant_Created ON dbo.TenantSubscriptionEvents(ClientTenantId,CreatedAt DESC);
END;

IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.TenantSubscriptions') AND name=N'UX_TenantSubscriptions_Current')
    DROP INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions;

;WITH ranked AS
(
 SELECT Id,ROW_NUMBER() OVER(PARTITION BY ClientTenantId ORDER BY
  CASE Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,
  UpdatedAt DESC,Id DESC) rn
 FROM dbo.TenantSubscriptions WHERE Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
)
UPDATE s SET Status=N'Cancelled',CancelledAt=COALESCE(CancelledAt,SYSUTCDATETIME()),
 CancellationReason=CASE WHEN CancellationReason=N'' THEN N'Superseded during subscription lifecycle upgrade' ELSE CancellationReason END
FROM dbo.TenantSubscriptions s JOIN ranked r ON r.Id=s.Id WHERE r.rn>1;

CREATE UNIQUE INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions(ClientTenantId)
WHERE Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod');

IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
AND NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionEvents'))
BEGIN
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionEvents');
 EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.TenantSubscriptionEvents AFTER INSERT');
END;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is rebuilt over Trial and Active only, so the rule of one such row per tenant
        // still holds after Down. The policy predicates are removed before the event table is
        // dropped, because SQL Server will not drop a table that a schema-bound security policy
        // still references.
        migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID(N'dbo.TenantSubscriptions') AND name=N'UX_TenantSubscriptions_Current')
    DROP INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions;
CREATE UNIQUE INDEX UX_TenantSubscriptions_Current ON dbo.TenantSubscriptions(ClientTenantId) WHERE Status IN(N'Trial',N'Active');
IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
AND EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.TenantSubscriptionEvents'))
BEGIN
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP FILTER PREDICATE ON dbo.TenantSubscriptionEvents;
 ALTER SECURITY POLICY Security.TenantFoundationPolicy DROP BLOCK PREDICATE ON dbo.TenantSubscriptionEvents;
END;
DROP TABLE IF EXISTS dbo.TenantSubscriptionEvents;
DROP TABLE IF EXISTS dbo.SubscriptionPlans;");
    }
}
