/*
 * Checks whether a tenant may use a feature with one raw SQL existence query through the EF Core
 * context; a null, zero or negative tenant id returns true without querying.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Repositories;

public sealed class TenantFeatureRepository(PosDbContext dbContext) : ITenantFeatureRepository
{
    public async Task<bool> IsEnabledAsync(int? tenantId, string featureCode, CancellationToken cancellationToken = default)
    {
        if (!tenantId.HasValue || tenantId.Value <= 0) return true;
        // A row exists only if the tenant enabled the feature, its plan includes it, and the
        // subscription has one of four listed statuses and either has not ended or, when past due
        // or in grace, is still within its grace end.
        const string sql = """
SELECT CAST(CASE WHEN EXISTS
(
 SELECT 1
 FROM dbo.TenantFeatures tf
 JOIN dbo.TenantSubscriptions ts ON ts.ClientTenantId=tf.ClientTenantId
 JOIN dbo.SubscriptionPlanFeatures pf ON pf.PlanCode=ts.PlanCode AND pf.FeatureCode=tf.FeatureCode AND pf.IsIncluded=1
 WHERE tf.ClientTenantId=@p0 AND tf.FeatureCode=@p1 AND tf.IsEnabled=1
   AND ts.Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod')
   AND (ts.EndsAt IS NULL OR ts.EndsAt>=SYSUTCDATETIME() OR
        (ts.Status IN(N'PastDue',N'GracePeriod') AND (ts.GraceEndsAt IS NULL OR ts.GraceEndsAt>=SYSUTCDATETIME())))
) THEN 1 ELSE 0 END AS int) AS Value
""";

        // tenantId and featureCode bind to @p0 and @p1 in order; the CASE always yields one row of
        // 0 or 1.
        return await dbContext.Database
            .SqlQueryRaw<int>(sql, tenantId.Value, featureCode)
            .SingleAsync(cancellationToken) == 1;
    }
}
