/*
 * Replaces the stored procedure that recomputes a tenant's setup checklist and provisioning
 * status, then runs it once for each existing tenant so stored readiness follows the current
 * rules. The procedure evaluates eight checks against the tenant, tax, user, feature,
 * subscription, outlet, invoice-series and product tables. It upserts one row per check, plus a
 * READY row, into TenantProvisioningSteps and writes a summary status onto ClientTenants. The
 * script is sent as one SQL batch after setting the IsSuperAdmin session key, so both the
 * procedure creation and the per-tenant cursor run with that session value.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// GST choice, active series, catalog items and module entitlements are now
    /// part of the tenant readiness gate. The replacement procedure is created
    /// under platform (super admin) session context and every tenant is refreshed.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260719180000_StrengthenTenantReadiness")]
    public sealed class StrengthenTenantReadiness : Migration
    {
        /// <summary>
        /// A null tenant id makes the procedure return at once. Identity needs Code, Name, Country,
        /// State and City to be non-blank after trimming. GST needs a default tax registration with
        /// a name that is either not GST-registered or has a trimmed GSTIN of exactly 15
        /// characters. Owner needs an active OWNER or OWNER_ADMIN user. Modules need both BILLING
        /// and INVENTORY enabled. Subscription needs a Trial, Active or GracePeriod row whose
        /// EndsAt is null or not yet past in UTC. Series needs at least one active outlet and an
        /// active invoice series on every active outlet. Catalog needs one active product.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The procedure body is wrapped in EXEC(N'...') because CREATE OR ALTER PROCEDURE must
            // begin its own batch, so every literal inside uses doubled quotes. Each MERGE marks a
            // step Completed or Pending. A completed step keeps its first CompletedAt through
            // COALESCE, and a step that falls back to Pending has it cleared. Tenant status is
            // picked in order: no live subscription gives Blocked even when everything else
            // passes, all eight checks give Ready, and any of identity, owner or outlet gives
            // Configuring, otherwise PendingSetup. For example, a tenant with an active
            // subscription and identity done but no products gets Configuring.
            migrationBuilder.Sql(
                "EXEC sys.sp_set_session_context @key=N'IsSuperAdmin', @value=1;\n" +
                "\n" +
                "EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_TenantProvisioning_Refresh\n" +
                "    @ClientTenantId int\n" +
                "AS\n" +
                "BEGIN\n" +
                "    SET NOCOUNT ON;\n" +
                "    IF @ClientTenantId IS NULL RETURN;\n" +
                "\n" +
                "    DECLARE @HasIdentity bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND NULLIF(LTRIM(RTRIM(Code)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Name)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Country)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(State)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(City)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasGstChoice bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TaxRegistrations WHERE ClientTenantId=@ClientTenantId AND IsDefault=1 AND NULLIF(LTRIM(RTRIM(RegistrationName)),N'''') IS NOT NULL AND (IsGstRegistered=0 OR LEN(LTRIM(RTRIM(Gstin)))=15)) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasOwner bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.AuthUsers WHERE ClientTenantId=@ClientTenantId AND RoleCode IN(N''OWNER'',N''OWNER_ADMIN'') AND IsActive=1) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasModules bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''BILLING'' AND IsEnabled=1) AND EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''INVENTORY'' AND IsEnabled=1) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasSubscription bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId AND Status IN(N''Trial'',N''Active'',N''GracePeriod'') AND (EndsAt IS NULL OR EndsAt>=SYSUTCDATETIME())) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasOutlet bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasSeries bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=Outlets.Id AND s.IsActive=1)) AND @HasOutlet=1 THEN 1 ELSE 0 END;\n" +
                "    DECLARE @HasCatalog bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;\n" +
                "\n" +
                "    MERGE dbo.TenantProvisioningSteps target\n" +
                "    USING (VALUES\n" +
                "      (@ClientTenantId,N''IDENTITY'',@HasIdentity),(@ClientTenantId,N''GST'',@HasGstChoice),\n" +
                "      (@ClientTenantId,N''OWNER'',@HasOwner),(@ClientTenantId,N''MODULES'',@HasModules),\n" +
                "      (@ClientTenantId,N''SUBSCRIPTION'',@HasSubscription),(@ClientTenantId,N''OUTLET'',@HasOutlet),\n" +
                "      (@ClientTenantId,N''SERIES'',@HasSeries),(@ClientTenantId,N''CATALOG'',@HasCatalog)\n" +
                "    ) source(ClientTenantId,StepCode,IsDone)\n" +
                "    ON target.ClientTenantId=source.ClientTenantId AND target.StepCode=source.StepCode\n" +
                "    WHEN MATCHED THEN UPDATE SET Status=CASE WHEN source.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN source.IsDone=1 THEN COALESCE(target.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME()\n" +
                "    WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(source.ClientTenantId,source.StepCode,CASE WHEN source.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN source.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);\n" +
                "\n" +
                "    DECLARE @Ready bit=CASE WHEN @HasIdentity=1 AND @HasGstChoice=1 AND @HasOwner=1 AND @HasModules=1 AND @HasSubscription=1 AND @HasOutlet=1 AND @HasSeries=1 AND @HasCatalog=1 THEN 1 ELSE 0 END;\n" +
                "    MERGE dbo.TenantProvisioningSteps target USING (SELECT @ClientTenantId ClientTenantId,N''READY'' StepCode,@Ready IsDone) source\n" +
                "    ON target.ClientTenantId=source.ClientTenantId AND target.StepCode=source.StepCode\n" +
                "    WHEN MATCHED THEN UPDATE SET Status=CASE WHEN source.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN source.IsDone=1 THEN COALESCE(target.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME()\n" +
                "    WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(source.ClientTenantId,source.StepCode,CASE WHEN source.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN source.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);\n" +
                "\n" +
                "    UPDATE dbo.ClientTenants SET ProvisioningStatus=CASE WHEN @HasSubscription=0 THEN N''Blocked'' WHEN @Ready=1 THEN N''Ready'' WHEN @HasIdentity=1 OR @HasOwner=1 OR @HasOutlet=1 THEN N''Configuring'' ELSE N''PendingSetup'' END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ClientTenantId;\n" +
                "END;');\n" +
                "\n" +
                "DECLARE @id int;\n" +
                "DECLARE tenant_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants;\n" +
                "OPEN tenant_cursor; FETCH NEXT FROM tenant_cursor INTO @id;\n" +
                "WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM tenant_cursor INTO @id; END;\n" +
                "CLOSE tenant_cursor; DEALLOCATE tenant_cursor;",
                suppressTransaction: false);
        }

        /// <summary>
        /// Rollback restores no earlier procedure body. The procedure, the step rows and each
        /// tenant's ProvisioningStatus stay as Up left them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A readiness predicate cannot be safely downgraded without losing
            // stricter tenant activation controls. Keep the stored-procedure
            // backfill state intact on rollback.
        }
    }
}
