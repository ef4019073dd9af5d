/*
 * Installs a stored procedure that recomputes one tenant's onboarding checklist from its live
 * configuration, then runs it once for every existing tenant. Each check becomes a Completed or
 * Pending row in dbo.TenantProvisioningSteps. Feature-specific checks pass automatically when that
 * feature is off. The results roll up into a READY step and the tenant's ProvisioningStatus. Steps
 * are upserted by tenant and step code, so repeated calls update the existing rows rather than
 * adding new ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// These attributes bind the migration to PosDbContext and give EF Core the id it records in the
/// migrations history; migrations are applied in the order of these ids.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260719234500_ProfileAwareReadiness")]
public sealed class ProfileAwareReadiness : Migration
{
    /// <summary>
    /// The procedure body is passed as a string to EXEC because CREATE OR ALTER PROCEDURE must
    /// start its own batch; this lets it share one batch with the session-context call and the
    /// cursor loop. Inside that string every quote is doubled, so N'''' reaches the procedure as
    /// the empty string N'' and N''OWNER'' arrives as N'OWNER'. IsSuperAdmin is set to 1 in session
    /// context before anything else runs. The closing cursor then calls the procedure once for each
    /// row of dbo.ClientTenants.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A NULL tenant id returns at once. GST passes when there is a named default registration
        // that is either not GST-registered or has a trimmed 15-character Gstin. SERIES needs at
        // least one active outlet and no active outlet without an active series row, so two
        // outlets with one missing settings give 0. MULTI_OUTLET, when enabled, needs two or more
        // active outlets. CompletedAt keeps its first completion time through COALESCE and returns
        // to NULL when a step turns Pending. For status, no live subscription gives Blocked even
        // when everything else is ready; otherwise the order is Ready, then Configuring if
        // identity, owner or outlet exists, else PendingSetup.
        migrationBuilder.Sql(@"EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
EXEC(N'CREATE OR ALTER PROCEDURE dbo.usp_TenantProvisioning_Refresh @ClientTenantId int AS
BEGIN
 SET NOCOUNT ON; IF @ClientTenantId IS NULL RETURN;
 DECLARE @Profile nvarchar(40)=(SELECT BusinessProfileCode FROM dbo.ClientTenants WHERE Id=@ClientTenantId);
 DECLARE @HasIdentity bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.ClientTenants WHERE Id=@ClientTenantId AND NULLIF(LTRIM(RTRIM(Code)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Name)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(Country)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(State)),N'''') IS NOT NULL AND NULLIF(LTRIM(RTRIM(City)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @HasGstChoice bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TaxRegistrations WHERE ClientTenantId=@ClientTenantId AND IsDefault=1 AND NULLIF(LTRIM(RTRIM(RegistrationName)),N'''') IS NOT NULL AND (IsGstRegistered=0 OR LEN(LTRIM(RTRIM(Gstin)))=15)) THEN 1 ELSE 0 END;
 DECLARE @HasOwner bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.AuthUsers WHERE ClientTenantId=@ClientTenantId AND RoleCode IN(N''OWNER'',N''OWNER_ADMIN'') AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @HasModules bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''BILLING'' AND IsEnabled=1) AND EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''INVENTORY'' AND IsEnabled=1) THEN 1 ELSE 0 END;
 DECLARE @HasSubscription bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.TenantSubscriptions WHERE ClientTenantId=@ClientTenantId AND Status IN(N''Trial'',N''Active'',N''GracePeriod'') AND (EndsAt IS NULL OR EndsAt>=SYSUTCDATETIME())) THEN 1 ELSE 0 END;
 DECLARE @HasOutlet bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @HasSeries bit=CASE WHEN @HasOutlet=1 AND NOT EXISTS(SELECT 1 FROM dbo.Outlets o WHERE o.ClientTenantId=@ClientTenantId AND o.IsActive=1 AND NOT EXISTS(SELECT 1 FROM dbo.InvoiceSeriesSettings s WHERE s.OutletId=o.Id AND s.IsActive=1)) THEN 1 ELSE 0 END;
 DECLARE @HasCatalog bit=CASE WHEN EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @NeedsFood bit=CASE WHEN @Profile IN(N''RESTAURANT_CAFE'',N''BAKERY'') OR EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode IN(N''TABLES_KOT'',N''KITCHEN'') AND IsEnabled=1) THEN 1 ELSE 0 END;
 DECLARE @FoodReady bit=CASE WHEN @NeedsFood=0 OR EXISTS(SELECT 1 FROM dbo.Menus m JOIN dbo.Outlets o ON o.Id=m.OutletId WHERE o.ClientTenantId=@ClientTenantId AND o.IsActive=1 AND m.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.MenuProducts mp WHERE mp.MenuId=m.Id)) THEN 1 ELSE 0 END;
 DECLARE @TablesReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''TABLES_KOT'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.DiningTables t JOIN dbo.Outlets o ON o.Id=t.OutletId WHERE o.ClientTenantId=@ClientTenantId AND t.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @VariantsReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''PRODUCT_VARIANTS'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products p JOIN dbo.ProductVariants v ON v.ProductId=p.Id WHERE p.ClientTenantId=@ClientTenantId AND p.IsActive=1 AND v.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @SerialReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''SERIAL_IMEI'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND TrackingMode=N''Serial'') THEN 1 ELSE 0 END;
 DECLARE @BatchReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''BATCH_EXPIRY'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND TrackingMode=N''Batch'') THEN 1 ELSE 0 END;
 DECLARE @KitchenReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''KITCHEN'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.Products WHERE ClientTenantId=@ClientTenantId AND IsActive=1 AND NULLIF(LTRIM(RTRIM(KitchenDepartment)),N'''') IS NOT NULL) THEN 1 ELSE 0 END;
 DECLARE @PrintReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''PRINT_BRIDGE'' AND IsEnabled=1) OR EXISTS(SELECT 1 FROM dbo.PrintRoutes pr JOIN dbo.Outlets o ON o.Id=pr.OutletId WHERE o.ClientTenantId=@ClientTenantId AND pr.IsActive=1) THEN 1 ELSE 0 END;
 DECLARE @MultiOutletReady bit=CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.TenantFeatures WHERE ClientTenantId=@ClientTenantId AND FeatureCode=N''MULTI_OUTLET'' AND IsEnabled=1) OR (SELECT COUNT(*) FROM dbo.Outlets WHERE ClientTenantId=@ClientTenantId AND IsActive=1)>=2 THEN 1 ELSE 0 END;
 DECLARE @ModulesReady bit=CASE WHEN @HasModules=1 AND @FoodReady=1 AND @TablesReady=1 AND @VariantsReady=1 AND @SerialReady=1 AND @BatchReady=1 AND @KitchenReady=1 AND @PrintReady=1 AND @MultiOutletReady=1 THEN 1 ELSE 0 END;
 MERGE dbo.TenantProvisioningSteps t USING(VALUES(@ClientTenantId,N''IDENTITY'',@HasIdentity),(@ClientTenantId,N''GST'',@HasGstChoice),(@ClientTenantId,N''OWNER'',@HasOwner),(@ClientTenantId,N''MODULES'',@ModulesReady),(@ClientTenantId,N''SUBSCRIPTION'',@HasSubscription),(@ClientTenantId,N''OUTLET'',@HasOutlet),(@ClientTenantId,N''SERIES'',@HasSeries),(@ClientTenantId,N''CATALOG'',@HasCatalog),(@ClientTenantId,N''FOOD_CATALOG'',@FoodReady),(@ClientTenantId,N''TABLES_KOT'',@TablesReady),(@ClientTenantId,N''PRODUCT_VARIANTS'',@VariantsReady),(@ClientTenantId,N''SERIAL_IMEI'',@SerialReady),(@ClientTenantId,N''BATCH_EXPIRY'',@BatchReady),(@ClientTenantId,N''KITCHEN'',@KitchenReady),(@ClientTenantId,N''PRINT_BRIDGE'',@PrintReady),(@ClientTenantId,N''MULTI_OUTLET'',@MultiOutletReady)) s(ClientTenantId,StepCode,IsDone) ON t.ClientTenantId=s.ClientTenantId AND t.StepCode=s.StepCode WHEN MATCHED THEN UPDATE SET Status=CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN s.IsDone=1 THEN COALESCE(t.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt) VALUES(s.ClientTenantId,s.StepCode,CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN s.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);
 DECLARE @Ready bit=CASE WHEN @HasIdentity=1 AND @HasGstChoice=1 AND @HasOwner=1 AND @ModulesReady=1 AND @HasSubscription=1 AND @HasOutlet=1 AND @HasSeries=1 AND @HasCatalog=1 THEN 1 ELSE 0 END;
 MERGE dbo.TenantProvisioningSteps t USING(SELECT @ClientTenantId ClientTenantId,N''READY'' StepCode,@Ready IsDone)s ON t.ClientTenantId=s.ClientTenantId AND t.StepCode=s.StepCode WHEN MATCHED THEN UPDATE SET Status=CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CompletedAt=CASE WHEN s.IsDone=1 THEN COALESCE(t.CompletedAt,SYSUTCDATETIME()) ELSE NULL END,UpdatedAt=SYSUTCDATETIME() WHEN NOT MATCHED THEN INSERT(ClientTenantId,StepCode,Status,CompletedAt)VALUES(s.ClientTenantId,s.StepCode,CASE WHEN s.IsDone=1 THEN N''Completed'' ELSE N''Pending'' END,CASE WHEN s.IsDone=1 THEN SYSUTCDATETIME() ELSE NULL END);
 UPDATE dbo.ClientTenants SET ProvisioningStatus=CASE WHEN @HasSubscription=0 THEN N''Blocked'' WHEN @Ready=1 THEN N''Ready'' WHEN @HasIdentity=1 OR @HasOwner=1 OR @HasOutlet=1 THEN N''Configuring'' ELSE N''PendingSetup'' END,UpdatedAt=SYSUTCDATETIME() WHERE Id=@ClientTenantId;
END');
DECLARE @id int; DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT Id FROM dbo.ClientTenants; OPEN c; FETCH NEXT FROM c INTO @id; WHILE @@FETCH_STATUS=0 BEGIN EXEC dbo.usp_TenantProvisioning_Refresh @id; FETCH NEXT FROM c INTO @id; END; CLOSE c; DEALLOCATE c;");
    }
    /// <summary>
    /// Down is empty, so rolling back leaves the procedure, the step rows and the tenant statuses
    /// as Up left them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) { }
}
