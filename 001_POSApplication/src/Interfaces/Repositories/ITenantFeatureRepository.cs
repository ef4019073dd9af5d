/*
 * Declares a single check of whether a feature code is enabled for a tenant, whose id may be null.
 */
namespace POS.Application.Interfaces.Repositories;

public interface ITenantFeatureRepository
{
    Task<bool> IsEnabledAsync(int? tenantId, string featureCode, CancellationToken cancellationToken = default);
}
