/*
 * Reads and changes a client tenant's subscription by running raw SQL on the Entity Framework
 * context's own database connection. Each query resolves the tenant first: a Super Admin may name
 * any client, and every other user is pinned to their own tenant. ChangeSubscriptionAsync checks
 * limits and modules, writes the subscription, tenant status and an audit event in one
 * serializable transaction, then re-reads the result through GetSubscriptionAsync. Per-app
 * entitlements are stored as JSON and normalized on both write and read, so callers get one entry
 * per known app code.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Text.Json;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
namespace POS.Infrastructure.Repositories;
public partial class OwnerAdminRepository : IOwnerAdminRepository
{
 /// <summary>
 /// Picks one subscription row for the tenant with live usage counts, then attaches the features
 /// either enabled for the business or included in its plan; a tenant with no subscription row
 /// raises a BusinessRuleException.
 /// </summary>
 public async Task<TenantSubscriptionDto> GetSubscriptionAsync(int? clientTenantId=null,CancellationToken cancellationToken=default)
 {int tenantId=ResolveSubscriptionTenant(clientTenantId);await using var command=dbContext.Database.GetDbConnection().CreateCommand();
 // When a tenant has several rows, Active wins over GracePeriod, PastDue and Trial, and any other
 // status comes last; ties go to the latest UpdatedAt, then the highest Id. For example, an Active
 // row updated last month beats a Trial row updated today.
 command.CommandText="""
SELECT TOP(1) s.Id,s.ClientTenantId,c.Code ClientCode,c.Name ClientName,s.PlanCode,
 COALESCE(p.Name,s.PlanCode,N'ZippiBill') PlanName,s.Status,s.BillingCycle,s.Amount,s.Currency,
 COALESCE(s.StartsAt,s.UpdatedAt,SYSUTCDATETIME()) StartsAt,s.EndsAt,
 s.GraceEndsAt,s.AutoRenew,s.CancelAtPeriodEnd,s.CancelledAt,s.CancellationReason,s.ExternalReference,s.Notes,
 s.MaxOutlets,s.MaxUsers,s.MaxDevicesPerOutlet,s.AppEntitlementsJson,
 COALESCE(s.UpdatedAt,s.StartsAt,SYSUTCDATETIME()) UpdatedAt,
 (SELECT COUNT(*) FROM dbo.Outlets o WHERE o.ClientTenantId=s.ClientTenantId AND o.IsActive=1) OutletCount,
 (SELECT COUNT(*) FROM dbo.AuthUsers u WHERE u.ClientTenantId=s.ClientTenantId AND u.IsActive=1) UserCount,
 (SELECT COUNT(*) FROM dbo.OutletHubRegistrations d WHERE d.ClientTenantId=s.ClientTenantId AND d.IsEnabled=1) RegisteredDeviceCount
FROM dbo.TenantSubscriptions s
JOIN dbo.ClientTenants c ON c.Id=s.ClientTenantId
LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
WHERE s.ClientTenantId=@ClientTenantId
ORDER BY CASE s.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,
 s.UpdatedAt DESC,s.Id DESC;
""";Add(command,"@ClientTenantId",tenantId);await EnsureOpenAsync(cancellationToken);
 // EnsureOpenAsync was called before this reader, so the feature command below runs on the same
 // already-open connection.
 await using var reader=await command.ExecuteReaderAsync(cancellationToken);if(!await reader.ReadAsync(cancellationToken))throw new BusinessRuleException("No subscription exists for this client.",null);
 // The first reader is disposed explicitly before the second command runs, because a SqlClient
 // connection normally allows only one open data reader at a time.
 var result=ReadSubscription(reader);await reader.DisposeAsync();await using var featureCommand=dbContext.Database.GetDbConnection().CreateCommand();
 // A feature is listed if it is enabled for the tenant or included in the plan; the two bit flags
 // tell the caller which, and core features sort first.
 featureCommand.CommandText="""
SELECT f.Code,f.Name,
 CAST(CASE WHEN tf.IsEnabled=1 THEN 1 ELSE 0 END AS bit) SelectedForBusiness,
 CAST(CASE WHEN pf.IsIncluded=1 THEN 1 ELSE 0 END AS bit) IncludedInPlan
FROM dbo.FeatureDefinitions f
LEFT JOIN dbo.TenantFeatures tf ON tf.ClientTenantId=@ClientTenantId AND tf.FeatureCode=f.Code
LEFT JOIN dbo.SubscriptionPlanFeatures pf ON pf.PlanCode=@PlanCode AND pf.FeatureCode=f.Code
WHERE tf.IsEnabled=1 OR pf.IsIncluded=1
ORDER BY f.IsCore DESC,f.Name;
""";
 // The plan code comes from the subscription row just read, so the second query must follow
 // ReadSubscription.
 Add(featureCommand,"@ClientTenantId",tenantId);Add(featureCommand,"@PlanCode",result.PlanCode);await using var featureReader=await featureCommand.ExecuteReaderAsync(cancellationToken);
 while(await featureReader.ReadAsync(cancellationToken))result.Features.Add(new SubscriptionFeatureDto{Code=GetString(featureReader,"Code"),Name=GetString(featureReader,"Name"),SelectedForBusiness=GetBoolean(featureReader,"SelectedForBusiness"),IncludedInPlan=GetBoolean(featureReader,"IncludedInPlan")});
 return result;
}
/// <summary>
/// Returns at most the 100 newest audit events for the tenant, newest first, with Id breaking ties
/// on equal timestamps.
/// </summary>
public async Task<List<SubscriptionEventDto>> GetSubscriptionEventsAsync(int? clientTenantId=null,CancellationToken cancellationToken=default)
{int tenantId=ResolveSubscriptionTenant(clientTenantId);await using var command=dbContext.Database.GetDbConnection().CreateCommand();command.CommandText="""
SELECT TOP(100) Id,ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,Reason,ActorName,CreatedAt
FROM dbo.TenantSubscriptionEvents
WHERE ClientTenantId=@ClientTenantId
ORDER BY CreatedAt DESC,Id DESC;
""";Add(command,"@ClientTenantId",tenantId);await EnsureOpenAsync(cancellationToken);
 // Event Ids are read as 64-bit integers, unlike subscription Ids.
 await using var reader=await command.ExecuteReaderAsync(cancellationToken);var result=new List<SubscriptionEventDto>();
 while(await reader.ReadAsync(cancellationToken))result.Add(new SubscriptionEventDto{Id=reader.GetInt64(reader.GetOrdinal("Id")),ClientTenantId=GetInt32(reader,"ClientTenantId"),TenantSubscriptionId=GetNullableInt32(reader,"TenantSubscriptionId"),EventType=GetString(reader,"EventType"),FromStatus=GetString(reader,"FromStatus"),ToStatus=GetString(reader,"ToStatus"),PlanCode=GetString(reader,"PlanCode"),Reason=GetString(reader,"Reason"),ActorName=GetString(reader,"ActorName"),CreatedAt=reader.GetDateTime(reader.GetOrdinal("CreatedAt"))});
 return result;
}
/// <summary>
/// Returns up to 30 alerts, unread ones first, and within each group the newest first.
/// </summary>
public async Task<List<SubscriptionAlertDto>> GetSubscriptionAlertsAsync(int? clientTenantId=null,CancellationToken cancellationToken=default)
{int tenantId=ResolveSubscriptionTenant(clientTenantId);await using var command=dbContext.Database.GetDbConnection().CreateCommand();command.CommandText="""
SELECT TOP(30) Id,ClientTenantId,AlertType,Severity,Title,Message,ActionLabel,CreatedAt,ReadAt
FROM dbo.TenantSubscriptionAlerts
WHERE ClientTenantId=@ClientTenantId
ORDER BY CASE WHEN ReadAt IS NULL THEN 0 ELSE 1 END,CreatedAt DESC,Id DESC;
""";Add(command,"@ClientTenantId",tenantId);await EnsureOpenAsync(cancellationToken);
 await using var reader=await command.ExecuteReaderAsync(cancellationToken);var result=new List<SubscriptionAlertDto>();
 while(await reader.ReadAsync(cancellationToken))result.Add(new SubscriptionAlertDto{Id=reader.GetInt64(reader.GetOrdinal("Id")),ClientTenantId=GetInt32(reader,"ClientTenantId"),AlertType=GetString(reader,"AlertType"),Severity=GetString(reader,"Severity"),Title=GetString(reader,"Title"),Message=GetString(reader,"Message"),ActionLabel=GetString(reader,"ActionLabel"),CreatedAt=reader.GetDateTime(reader.GetOrdinal("CreatedAt")),ReadAt=GetNullableDateTime(reader,"ReadAt")});
 return result;
}
/// <summary>
/// Sets ReadAt only once: COALESCE keeps the first read time if the alert was already read.
/// </summary>
public async Task MarkSubscriptionAlertReadAsync(long alertId,CancellationToken cancellationToken=default)
{await using var command=dbContext.Database.GetDbConnection().CreateCommand();command.CommandText=currentUserService.IsSuperAdmin
 ?"UPDATE dbo.TenantSubscriptionAlerts\nSET ReadAt=COALESCE(ReadAt,SYSUTCDATETIME())\nWHERE Id=@Id;"
 :"UPDATE dbo.TenantSubscriptionAlerts\nSET ReadAt=COALESCE(ReadAt,SYSUTCDATETIME())\nWHERE Id=@Id AND ClientTenantId=@ClientTenantId;";
 // Only non-admin callers get the tenant filter, so an alert Id from another tenant matches no row
 // and the call ends quietly without an error.
 Add(command,"@Id",alertId);if(!currentUserService.IsSuperAdmin)Add(command,"@ClientTenantId",ResolveSubscriptionTenant(null));await EnsureOpenAsync(cancellationToken);await command.ExecuteNonQueryAsync(cancellationToken);
}
/// <summary>
/// Creates or updates the tenant's subscription; only a Super Admin may call it, and the fresh
/// state is returned.
/// </summary>
public async Task<TenantSubscriptionDto> ChangeSubscriptionAsync(SubscriptionChangeDto request,CancellationToken cancellationToken=default)
{
 // The connection is opened before BeginTransactionAsync so the raw command and the transaction
 // share it.
 if(!currentUserService.IsSuperAdmin)throw new UnauthorizedAccessException("Only Super Admin can change subscriptions.");await EnsureOpenAsync(cancellationToken);
 // Serializable isolation plus the UPDLOCK/HOLDLOCK hints keep the counts and the chosen row from
 // changing between the checks and the writes.
 await using var transaction=await dbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
 try
 {
  await using var command=dbContext.Database.GetDbConnection().CreateCommand();command.Transaction=transaction.GetDbTransaction();
  // Any THROW 51000 below aborts the batch and reaches the catch block, which rolls back. Null
  // request limits fall back to the plan's limits, so a request with no MaxOutlets on a plan
  // allowing 3 is checked against 3 active outlets. The row to update is picked by the same status
  // priority as GetSubscriptionAsync. CancelledAt keeps its first timestamp while the status stays
  // Cancelled and is cleared when it leaves. The event type is Created when no prior row existed,
  // StatusChanged for Trial to Active, and PlanUpdated when the status is unchanged.
  command.CommandText="""
DECLARE @PlanMaxOutlets int,@PlanMaxUsers int,@PlanMaxDevices int,@SubscriptionId int,@FromStatus nvarchar(30)=N'';
SELECT @PlanMaxOutlets=MaxOutlets,@PlanMaxUsers=MaxUsers,@PlanMaxDevices=MaxDevicesPerOutlet
FROM dbo.SubscriptionPlans WITH(UPDLOCK,HOLDLOCK) WHERE Code=@PlanCode AND IsActive=1;
IF @PlanMaxOutlets IS NULL THROW 51000,'The selected subscription plan is not available.',1;
IF NOT EXISTS(SELECT 1 FROM dbo.ClientTenants WITH(UPDLOCK,HOLDLOCK) WHERE Id=@ClientTenantId)
    THROW 51000,'The selected client no longer exists.',1;

DECLARE @EffectiveOutlets int=COALESCE(@MaxOutlets,@PlanMaxOutlets),
        @EffectiveUsers int=COALESCE(@MaxUsers,@PlanMaxUsers),
        @EffectiveDevices int=COALESCE(@MaxDevices,@PlanMaxDevices);
IF (SELECT COUNT(*) FROM dbo.Outlets WITH(HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND IsActive=1)>@EffectiveOutlets
    THROW 51000,'This plan cannot be applied because the client has more active outlets than its limit.',1;
IF (SELECT COUNT(*) FROM dbo.AuthUsers WITH(HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND IsActive=1)>@EffectiveUsers
    THROW 51000,'This plan cannot be applied because the client has more active users than its limit.',1;
IF EXISTS
(
 SELECT 1 FROM dbo.TenantFeatures tf
 WHERE tf.ClientTenantId=@ClientTenantId AND tf.IsEnabled=1
   AND NOT EXISTS(SELECT 1 FROM dbo.SubscriptionPlanFeatures pf
                  WHERE pf.PlanCode=@PlanCode AND pf.FeatureCode=tf.FeatureCode AND pf.IsIncluded=1)
)
    THROW 51000,'This plan does not include every module currently enabled for this business. Disable unsupported modules or choose a higher plan.',1;

SELECT TOP(1) @SubscriptionId=Id,@FromStatus=Status
FROM dbo.TenantSubscriptions WITH(UPDLOCK,HOLDLOCK)
WHERE ClientTenantId=@ClientTenantId
ORDER BY CASE Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,UpdatedAt DESC;

IF @SubscriptionId IS NULL
BEGIN
 INSERT dbo.TenantSubscriptions(ClientTenantId,PlanCode,Status,StartsAt,EndsAt,MaxOutlets,MaxUsers,
  BillingCycle,Amount,Currency,GraceEndsAt,AutoRenew,CancelAtPeriodEnd,CancelledAt,CancellationReason,
  ExternalReference,Notes,MaxDevicesPerOutlet,AppEntitlementsJson)
 VALUES(@ClientTenantId,@PlanCode,@Status,@StartsAt,@EndsAt,COALESCE(@MaxOutlets,@PlanMaxOutlets),
  COALESCE(@MaxUsers,@PlanMaxUsers),@BillingCycle,@Amount,@Currency,@GraceEndsAt,@AutoRenew,@CancelAtPeriodEnd,
  CASE WHEN @Status=N'Cancelled' THEN SYSUTCDATETIME() ELSE NULL END,
   CASE WHEN @Status=N'Cancelled' THEN @Reason ELSE N'' END,@ExternalReference,@Notes,COALESCE(@MaxDevices,@PlanMaxDevices),
   @AppEntitlementsJson);
 SET @SubscriptionId=SCOPE_IDENTITY();
END
ELSE
BEGIN
 UPDATE dbo.TenantSubscriptions
 SET PlanCode=@PlanCode,Status=@Status,StartsAt=@StartsAt,EndsAt=@EndsAt,
  BillingCycle=@BillingCycle,Amount=@Amount,Currency=@Currency,GraceEndsAt=@GraceEndsAt,
  AutoRenew=@AutoRenew,CancelAtPeriodEnd=@CancelAtPeriodEnd,
  CancelledAt=CASE WHEN @Status=N'Cancelled' THEN COALESCE(CancelledAt,SYSUTCDATETIME()) ELSE NULL END,
  CancellationReason=CASE WHEN @Status=N'Cancelled' THEN @Reason ELSE N'' END,
  ExternalReference=@ExternalReference,Notes=@Notes,
  MaxOutlets=COALESCE(@MaxOutlets,@PlanMaxOutlets),MaxUsers=COALESCE(@MaxUsers,@PlanMaxUsers),
   MaxDevicesPerOutlet=COALESCE(@MaxDevices,@PlanMaxDevices),AppEntitlementsJson=@AppEntitlementsJson,
   Version=Version+1,UpdatedAt=SYSUTCDATETIME()
 WHERE Id=@SubscriptionId;
END;

UPDATE dbo.ClientTenants SET SubscriptionStatus=@Status,
 TrialEndsAt=CASE WHEN @Status=N'Trial' THEN @EndsAt ELSE TrialEndsAt END,UpdatedAt=SYSUTCDATETIME()
WHERE Id=@ClientTenantId;

INSERT dbo.TenantSubscriptionEvents(ClientTenantId,TenantSubscriptionId,EventType,FromStatus,ToStatus,PlanCode,Reason,ActorUserId,ActorName)
VALUES(@ClientTenantId,@SubscriptionId,
 CASE WHEN @FromStatus=N'' THEN N'Created' WHEN @FromStatus<>@Status THEN N'StatusChanged' ELSE N'PlanUpdated' END,
 @FromStatus,@Status,@PlanCode,@Reason,@ActorUserId,@ActorName);
""";
  // Every parameter named in the batch must be added, even as DBNull, or SQL Server rejects the
  // command.
  Add(command,"@ClientTenantId",request.ClientTenantId);Add(command,"@PlanCode",request.PlanCode);Add(command,"@Status",request.Status);
  // A missing start date becomes the current UTC time, and given dates are converted to UTC before
  // storage.
  Add(command,"@StartsAt",(request.StartsAt??DateTime.UtcNow).ToUniversalTime());Add(command,"@EndsAt",request.EndsAt?.ToUniversalTime()??(object)DBNull.Value);
  Add(command,"@BillingCycle",request.BillingCycle);Add(command,"@Amount",request.Amount??(object)DBNull.Value);Add(command,"@Currency",request.Currency);
  Add(command,"@GraceEndsAt",request.GraceEndsAt?.ToUniversalTime()??(object)DBNull.Value);Add(command,"@AutoRenew",request.AutoRenew);
  Add(command,"@CancelAtPeriodEnd",request.CancelAtPeriodEnd);Add(command,"@MaxOutlets",request.MaxOutlets??(object)DBNull.Value);
  Add(command,"@MaxUsers",request.MaxUsers??(object)DBNull.Value);Add(command,"@MaxDevices",request.MaxDevicesPerOutlet??(object)DBNull.Value);
  // Entitlements are normalized against the request's own limits, with 1 used for any limit left
  // null, rather than against the plan limits resolved inside SQL.
  var effectiveEntitlements=NormalizeAppEntitlements(request.AppEntitlements,request.MaxOutlets??1,request.MaxUsers??1,request.MaxDevicesPerOutlet??1);
  Add(command,"@AppEntitlementsJson",JsonSerializer.Serialize(effectiveEntitlements));
  Add(command,"@Reason",request.Reason?.Trim()??string.Empty);Add(command,"@ExternalReference",request.ExternalReference?.Trim()??string.Empty);
  Add(command,"@Notes",request.Notes?.Trim()??string.Empty);Add(command,"@ActorUserId",currentUserService.UserId??(object)DBNull.Value);
  // A blank display name is recorded in the audit event as Super Admin.
  Add(command,"@ActorName",string.IsNullOrWhiteSpace(currentUserService.DisplayName)?"Super Admin":currentUserService.DisplayName);
  // Commit follows the single batch execution; any exception before it, whether from SQL or from
  // cancellation, triggers rollback and is rethrown.
  await command.ExecuteNonQueryAsync(cancellationToken);await transaction.CommitAsync(cancellationToken);
 }
 catch{await transaction.RollbackAsync(cancellationToken);throw;}
 // Re-reading outside the transaction returns the same shape as GetSubscriptionAsync, including
 // features and usage counts.
 return await GetSubscriptionAsync(request.ClientTenantId,cancellationToken);
}
/// <summary>
/// A Super Admin must pass a positive client Id, while other users ignore the argument and use
/// their own tenant; a null, zero or negative result throws with a message fitting the caller's
/// role.
/// </summary>
private int ResolveSubscriptionTenant(int? requestedTenantId)
{var id=currentUserService.IsSuperAdmin?requestedTenantId:currentUserService.ClientTenantId;if(id is null or<=0)throw new BusinessRuleException(currentUserService.IsSuperAdmin?"Choose a client to view its subscription.":"Your login is not linked to a tenant.",null);return id.Value;}
/// <summary>
/// Maps the current row to the DTO; the entitlements are rebuilt from the stored JSON using the
/// stored limits, so every app code appears even if the JSON is missing or partial.
/// </summary>
private static TenantSubscriptionDto ReadSubscription(IDataRecord reader)=>new(){Id=GetInt32(reader,"Id"),ClientTenantId=GetInt32(reader,"ClientTenantId"),ClientCode=GetString(reader,"ClientCode"),ClientName=GetString(reader,"ClientName"),PlanCode=GetString(reader,"PlanCode"),PlanName=GetString(reader,"PlanName"),Status=GetString(reader,"Status"),BillingCycle=GetString(reader,"BillingCycle"),Amount=GetNullableDecimal(reader,"Amount"),Currency=GetString(reader,"Currency"),StartsAt=GetDateTime(reader,"StartsAt",DateTime.UtcNow),EndsAt=GetNullableDateTime(reader,"EndsAt"),GraceEndsAt=GetNullableDateTime(reader,"GraceEndsAt"),AutoRenew=GetBoolean(reader,"AutoRenew"),CancelAtPeriodEnd=GetBoolean(reader,"CancelAtPeriodEnd"),CancelledAt=GetNullableDateTime(reader,"CancelledAt"),CancellationReason=GetString(reader,"CancellationReason"),ExternalReference=GetString(reader,"ExternalReference"),Notes=GetString(reader,"Notes"),MaxOutlets=GetInt32(reader,"MaxOutlets"),MaxUsers=GetInt32(reader,"MaxUsers"),MaxDevicesPerOutlet=GetInt32(reader,"MaxDevicesPerOutlet"),OutletCount=GetInt32(reader,"OutletCount"),UserCount=GetInt32(reader,"UserCount"),RegisteredDeviceCount=GetInt32(reader,"RegisteredDeviceCount"),UpdatedAt=GetDateTime(reader,"UpdatedAt",DateTime.UtcNow),AppEntitlements=DeserializeAppEntitlements(GetString(reader,"AppEntitlementsJson"),GetInt32(reader,"MaxOutlets"),GetInt32(reader,"MaxUsers"),GetInt32(reader,"MaxDevicesPerOutlet"))};

/// <summary>
/// Blank JSON, a JSON null or JSON that fails to parse all fall back to the default entitlements,
/// so a bad stored value never fails the read.
/// </summary>
private static List<SubscriptionAppEntitlementDto> DeserializeAppEntitlements(string json,int maxOutlets,int maxUsers,int maxDevicesPerOutlet)
{
 // Deserialize can return null for the literal null, hence the extra fallback to an empty list.
 try{var configured=string.IsNullOrWhiteSpace(json)?[]:JsonSerializer.Deserialize<List<SubscriptionAppEntitlementDto>>(json)??[];return NormalizeAppEntitlements(configured,maxOutlets,maxUsers,maxDevicesPerOutlet);}
 catch(JsonException){return NormalizeAppEntitlements(Array.Empty<SubscriptionAppEntitlementDto>(),maxOutlets,maxUsers,maxDevicesPerOutlet);}
}

/// <summary>
/// Builds exactly one entry per code in SubscriptionAppCodes.All, using configured values where
/// present and per-app default limits otherwise.
/// </summary>
private static List<SubscriptionAppEntitlementDto> NormalizeAppEntitlements(IEnumerable<SubscriptionAppEntitlementDto> requested,int maxOutlets,int maxUsers,int maxDevicesPerOutlet)
{
 // Codes are trimmed and upper-cased before grouping, and the last duplicate wins, so entries for
 // "pos" and then "POS " collapse to the second one. Blank codes are dropped.
 var configured=(requested??[]).Where(item=>!string.IsNullOrWhiteSpace(item.AppCode)).GroupBy(item=>item.AppCode.Trim().ToUpperInvariant()).ToDictionary(group=>group.Key,group=>group.Last(),StringComparer.OrdinalIgnoreCase);
 // Configured entries whose code is not in SubscriptionAppCodes.All are discarded.
 return SubscriptionAppCodes.All.Select(appCode=>{
  // Defaults are never below 1, except for FUTURE_APP at 0. With maxOutlets 0, OUTLET_HUB still
  // gets 1, and any code not named here takes the per-outlet device limit.
  var defaultLimit=appCode switch{"OUTLET_HUB"=>Math.Max(1,maxOutlets),"REPORTS"=>Math.Max(1,maxUsers),"FUTURE_APP"=>0,_=>Math.Max(1,maxDevicesPerOutlet)};
  var current=configured.GetValueOrDefault(appCode);
  // All counts are clamped at zero, so a configured AllowedCount of -3 becomes 0. A configured
  // entry overrides the default even when lower.
  return new SubscriptionAppEntitlementDto{AppCode=appCode,DisplayName=SubscriptionAppCodes.DisplayName(appCode),AllowedCount=Math.Max(0,current?.AllowedCount??defaultLimit),RegisteredCount=Math.Max(0,current?.RegisteredCount??0),OnlineCount=Math.Max(0,current?.OnlineCount??0)};
 }).ToList();
}
}
